// Plays the host CMS's part: fills the task's drop-downs through GetOptions, or sets the task up
// and runs it as the scheduler does.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Dynamicweb.Scheduling.MethodAddIn;

namespace Example
{
    public static class Program
    {
        /// <summary>
        /// Three modes, chosen by argument count: no arguments prints usage and returns 1; fewer
        /// than five arguments prints the next unfilled drop-down; five or more runs the task.
        /// </summary>
        public static int Main(string[] args)
        {
            // As in the web host, assembly names resolve from the DLLs of bin/.
            AppDomain.CurrentDomain.AssemblyResolve += (sender, e) =>
            {
                // Turns a requested name such as "Acme, Culture=neutral" into bin/Acme.dll under
                // the base directory; null lets the load fail as it would without the handler.
                string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "bin", new AssemblyName(e.Name).Name + ".dll");
                return File.Exists(path) ? Assembly.LoadFrom(path) : null;
            };
            if (args.Length == 0)
            {
                Console.WriteLine("Usage: dotnet run --project example -- TASKNAME [ASSEMBLY [NAMESPACE [CLASS [METHOD [PARAMETERS]]]]]");
                return 1;
            }

            string[] settings = new string[5];
            // Fills the five settings from the arguments after the task name: missing ones stay
            // null, extras past the sixth argument are dropped.
            Array.Copy(args, 1, settings, 0, Math.Min(args.Length - 1, settings.Length));
            MethodAddIn task = new MethodAddIn
            {
                ScheduledTaskName = args[0],
                Assembly = settings[0],
                Namespace = settings[1],
                Class = settings[2],
                Method = settings[3],
                Parameters = settings[4]
            };

            if (args.Length < 5)
            {
                string[] lists = { "Assembly", "Namespace", "Class", "Method" };
                // args.Length - 1 counts the settings given, so it picks the first unset list: "T"
                // lists Assembly, "T Acme.dll" lists Namespace, and four arguments list Method.
                foreach (string option in task.GetOptions(lists[args.Length - 1]).Keys.Cast<string>().OrderBy(o => o))
                {
                    Console.WriteLine(option);
                }
                return 0;
            }
            try
            {
                // Run's bool is printed; any exception from it is reported with exit code 1.
                Console.WriteLine("Run returned: " + task.Run());
                return 0;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Run failed: " + ex.Message);
                return 1;
            }
        }
    }
}
