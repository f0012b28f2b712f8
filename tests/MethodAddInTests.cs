/*
 * Tests of MethodAddIn's drop-down lists and its Run, with this test assembly and its Samples
 * classes as the chosen assembly. One test fakes a bin folder of empty files for the Assembly
 * list, and another fills the settings one by one to check that each list depends on the settings
 * before it. The Run test reads back the log file that each run writes. It relies on
 * Greeter.Flushes, a static counter, and on no other test calling Flush.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using Xunit;

namespace Dynamicweb.Scheduling.MethodAddIn.Tests
{
    public class MethodAddInTests
    {
        private const string TestAssembly = "MethodAddIn.Tests.dll";

        [Fact]
        public void AssemblyListOffersEachDllOfBinOnceButTheAdminDll()
        {
            string bin = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "bin");
            Directory.CreateDirectory(Path.Combine(bin, "sub"));
            foreach (string file in new[] { "Acme.dll", "sub/Acme.dll", "sub/Tools.dll", "Dynamicweb.Admin.dll", "notes.txt" })
            {
                File.WriteAllText(Path.Combine(bin, file), "");
            }

            // The files are empty, so only names count: Acme.dll in bin and in sub is listed once,
            // without its folder, while Dynamicweb.Admin.dll and notes.txt are left out.
            Assert.Equal(new[] { "Acme.dll", "Tools.dll" }, Keys(new MethodAddIn().GetOptions("Assembly")));
        }

        [Fact]
        public void EachListFollowsTheChoicesAboveIt()
        {
            MethodAddIn addIn = new MethodAddIn();
            Assert.Empty(addIn.GetOptions("Namespace"));

            addIn.Assembly = TestAssembly;
            Assert.Empty(addIn.GetOptions("Class"));
            string[] namespaces = Keys(addIn.GetOptions("Namespace"));
            // Contains rather than Equal, because the assembly also holds other namespaces, such
            // as this class's own.
            Assert.Contains("Samples.Shop", namespaces);
            Assert.Contains("Samples.Tools", namespaces);

            addIn.Namespace = "Samples.Shop";
            Assert.Empty(addIn.GetOptions("Method"));
            // Numbers, public in Samples.Shop with only Twice(int), is not expected; Maker is,
            // though it has no parameterless constructor.
            Assert.Equal(new[] { "Greeter", "Maker" }, Keys(addIn.GetOptions("Class")));

            addIn.Class = "Greeter";
            // Count(int), the Name accessors and the methods inherited from object are not
            // expected.
            Assert.Equal(new[] { "Fail", "Flush", "Join" }, Keys(addIn.GetOptions("Method")));

            addIn.Namespace = "Samples.Tools";
            // Changing only Namespace changes the Class list, even with Class still set to
            // Greeter.
            Assert.Equal(new[] { "Text" }, Keys(addIn.GetOptions("Class")));
        }

        [Fact]
        public void RunLogsWhatTheMethodReturnedOrWhyItFailed()
        {
            // "a,,b" reaches Join as "a" and "b", as the logged "a+b" shows: the empty entry is
            // skipped.
            MethodAddIn join = NewTask("Greeter", "Join", "a,,b");
            Assert.True(join.Run());
            Assert.Contains("Method Samples.Shop.Greeter.Join returned: a+b", LogOf(join));

            MethodAddIn echo = NewTask("Maker", "Echo", "hello");
            Assert.True(echo.Run());
            Assert.Contains("Method Samples.Shop.Maker.Echo returned: hello", LogOf(echo));

            // An unknown class makes Run log the full type name and return false, not throw.
            MethodAddIn missing = NewTask("Missing", "Join", "");
            Assert.False(missing.Run());
            Assert.Contains("Type Samples.Shop.Missing not found in assembly " + TestAssembly, LogOf(missing));

            MethodAddIn fail = NewTask("Greeter", "Fail", "");
            // Fail is an instance method that throws "boom". The log records the wrapping
            // TargetInvocationException and then an error from the static call, and Run still
            // throws.
            Assert.ThrowsAny<Exception>(() => fail.Run());
            string log = LogOf(fail);
            Assert.Contains("InvokeMember error: System.Reflection.TargetInvocationException", log);
            Assert.Contains("boom", log);
            Assert.Contains("InvokeStaticFunction error: ", log);

            // A static method that throws, on a class that can be created, runs once.
            Assert.ThrowsAny<Exception>(() => NewTask("Greeter", "Flush", "").Run());
            // A count of 1 shows that the throwing Flush was not called a second time by the
            // static path.
            Assert.Equal(1, Samples.Shop.Greeter.Flushes);
        }

        private static MethodAddIn NewTask(string className, string method, string parameters)
        {
            // The Guid gives each task its own log file, so LogOf can use Single; the ';' tests
            // how the file name is written.
            return new MethodAddIn
            {
                ScheduledTaskName = "Run;" + Guid.NewGuid().ToString("N"),
                Assembly = TestAssembly,
                Namespace = "Samples.Shop",
                Class = className,
                Method = method,
                Parameters = parameters
            };
        }

        // The log file is named after the task, its ';' written as "--", and the time of the run.
        private static string LogOf(MethodAddIn task)
        {
            string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs", "ScheduledTasks");
            // Single fails on no match, or on several; "Run;ab12" looks for "Run--ab12*.log".
            string file = Directory.GetFiles(folder, task.ScheduledTaskName.Replace(";", "--") + "*.log").Single();
            return File.ReadAllText(file);
        }

        private static string[] Keys(Hashtable options)
        {
            // Sorting removes the Hashtable's arbitrary key order from the comparisons.
            return options.Keys.Cast<string>().OrderBy(k => k).ToArray();
        }
    }
}
