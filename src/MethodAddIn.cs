using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Dynamicweb.Extensibility.AddIns;
using Dynamicweb.Extensibility.Editors;
using Dynamicweb.Logging;

namespace Dynamicweb.Scheduling.MethodAddIn
{
    /// <summary>
    /// Scheduled task that runs one public method chosen through four cascading drop-downs
    /// (assembly file, namespace, class, method), passing it the comma-separated Parameters text as
    /// string arguments. GetOptions fills each drop-down from the selections above it, using the
    /// same reflection filters that Run relies on.
    /// </summary>
    [AddInName("Dynamicweb.Scheduling.MethodAddIn.MethodAddIn")]
    [AddInLabel("Execute method from Assembly")]
    [AddInDescription("Executes method from Assembly")]
    [AddInIgnore(false)]
    public class MethodAddIn : BaseScheduledTaskAddIn, IDropDownOptions
    {
        /// <summary>
        /// Assigned by SetupLogging at the start of Run, so it is null until Run has been called.
        /// </summary>
        private ILogger Logger;

        /// <summary>
        /// Holds a file name such as "Foo.dll" as listed by GetAssemblies; LoadAssembly strips the
        /// extension before loading.
        /// </summary>
        [AddInParameter("Assembly")]
        [AddInParameterEditor(typeof(DropDownParameterEditor), "Info=Required;NewGUI=true;refreshParameters=true;")]
        public string Assembly { get; set; }

        [AddInParameter("Namespace")]
        [AddInParameterEditor(typeof(DropDownParameterEditor), "Info=Required;NewGUI=true;refreshParameters=true;")]
        public string Namespace { get; set; }

        [AddInParameter("Class")]
        [AddInParameterEditor(typeof(DropDownParameterEditor), "Info=Required;NewGUI=true;refreshParameters=true;")]
        public string Class { get; set; }
        
        [AddInParameter("Method")]
        [AddInParameterEditor(typeof(DropDownParameterEditor), "Info=Required;NewGUI=true;refreshParameters=true;")]
        public string Method { get; set; }

        /// <summary>
        /// Split on commas with empty entries dropped and no trimming, so "a,,b" gives two
        /// arguments and "a, b" gives "a" and " b"; every argument is a string.
        /// </summary>
        [AddInParameter("Parameters")]
        [AddInParameterEditor(typeof(TextParameterEditor), "inputClass=NewUIinput;")]
        public string Parameters { get; set; }

        /// <summary>
        /// Each level is offered only when all levels above it are set; an unknown name or a
        /// missing selection gives an empty table. Keys equal values, so overloaded method names
        /// collapse to one option.
        /// </summary>
        public Hashtable GetOptions(string name)
        {
            Hashtable result = new Hashtable();
            if (name == "Assembly")
            {
                foreach (var assembly in GetAssemblies())
                {
                    result[assembly] = assembly;
                }
            }
            else if (name == "Namespace" && !string.IsNullOrEmpty(Assembly))
            {
                foreach (var item in GetNameSpaces(Assembly))
                {
                    result[item] = item;
                }
            }
            else if (name == "Class" && !string.IsNullOrEmpty(Assembly) && !string.IsNullOrEmpty(Namespace))
            {
                foreach (var item in GetClasses(Assembly, Namespace))
                {
                    result[item] = item;
                }
            }
            else if (name == "Method" && !string.IsNullOrEmpty(Assembly) && !string.IsNullOrEmpty(Namespace) && !string.IsNullOrEmpty(Class))
            {
                foreach (var item in GetMethods(Assembly, Namespace, Class))
                {
                    result[item] = item;
                }
            }
            return result;
        }

		public HashSet<string> GetAssemblies()
		{
			HashSet<string> assemblyOptions = new HashSet<string>();
			string[] excludes = new[] { "dynamicweb.admin.dll" };
			// Searches bin and all its subfolders; a DLL found in several folders appears once
			// because only file names are kept. The exclusion is matched in lower case, but the
			// set itself is case-sensitive.
			foreach (string dll in Directory.GetFiles(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "bin"), "*.dll", SearchOption.AllDirectories))
			{
				FileInfo fi = new FileInfo(dll);
				if (!excludes.Contains(fi.Name.ToLower()))
					if (!assemblyOptions.Contains(fi.Name))
						assemblyOptions.Add(fi.Name);
			}
			return assemblyOptions;
		}

		public HashSet<string> GetNameSpaces(string assemblyName)
		{
			HashSet<string> namespaceOptions = new HashSet<string>();
			Assembly assembly = LoadAssembly(assemblyName);
			if (assembly != null)
			{
				// Namespaces come from the same class filter that GetClasses uses, static classes included;
				// the global namespace is left out, as a null key can't be an option.
				var types = assembly.GetTypes().Where(t => t.IsClass && t.IsPublic && !t.IsGenericType &&
															(!t.IsAbstract || (t.IsAbstract && t.IsSealed)));
				foreach (var t in types)
				{
					if (t.Namespace != null && !namespaceOptions.Contains(t.Namespace))
						namespaceOptions.Add(t.Namespace);
				}
			}
			return namespaceOptions;
		}

        /// <summary>
        /// The ".dll" suffix is cut, in any case, so the load attempts get a bare assembly name.
        /// </summary>
        private Assembly LoadAssembly(string assemblyName)
        {
            // Check first if extension is provided.
            if (assemblyName.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
                assemblyName = assemblyName.Substring(0, assemblyName.LastIndexOf(".dll", StringComparison.OrdinalIgnoreCase));
            try
            {
                return System.Reflection.Assembly.LoadFrom(assemblyName);
            }
            catch
            {
                return System.Reflection.Assembly.Load(assemblyName);
            }
        }

		public HashSet<string> GetClasses(string assemblyName, string assemblyNamespace)
		{
			HashSet<string> classOptions = new HashSet<string>();
			Assembly assembly = LoadAssembly(assemblyName);
			if (assembly != null)
			{
				// Keeps concrete classes and static classes; abstract non-static classes are
				// dropped. The namespace is matched without regard to case, and a class is listed
				// only if GetMethods(Type) finds at least one callable method on it.
				var types = assembly.GetTypes().Where(t => t.IsClass && t.IsPublic && !t.IsGenericType &&
															(!t.IsAbstract || (t.IsAbstract && t.IsSealed))); // Static classes in C# are "abstract sealed"
				foreach (var t in types)
				{
					if ((string.Equals(t.Namespace, assemblyNamespace, StringComparison.OrdinalIgnoreCase)) &&
						GetMethods(t).Any())
						classOptions.Add(t.Name);
				}
			}
			return classOptions;
		}

		/// <summary>
		/// Public methods declared on this type itself, static or instance, excluding special-name
		/// members such as property accessors and operators. A method qualifies if it has no
		/// parameters or only string parameters, so Foo(string a, string b) is kept and Foo(int n)
		/// is not.
		/// </summary>
		private IEnumerable<MethodInfo> GetMethods(Type type)
		{
			return type.GetMethods(BindingFlags.Public | BindingFlags.Static | BindingFlags.DeclaredOnly | BindingFlags.Instance)
				.Where(m => !m.IsSpecialName && (!m.GetParameters().Any() ||
								m.GetParameters().All(p => p.ParameterType == typeof(string))));
		}

        public List<string> GetMethods(string assemblyName, string assemblyNamespace, string className)
        {
            List<string> methodOptions = new List<string>();
            Assembly assembly = LoadAssembly(assemblyName);
            if (assembly != null)
            {
                // Unlike GetClasses, this lookup is case-sensitive, so the namespace must match
                // the type's own casing. Overloads add the same name more than once.
                Type type = assembly.GetType(assemblyNamespace + "." + className);
                if (type != null)
                {
                    foreach (var info in GetMethods(type))
                    {
                        methodOptions.Add(info.Name);
                    }
                }
            }
            return methodOptions;
        }

        /// <summary>
        /// Returns true only when the method was invoked; a missing assembly or type is logged and
        /// gives false. If both the instance and the static call fail, the exception leaves Run.
        /// </summary>
        public override bool Run()
        {
            bool result = false;
            SetupLogging();
            
            Assembly selfAssembly = System.Reflection.Assembly.GetExecutingAssembly();
            Assembly assembly;
            // Compared without regard to case against this add-in's own assembly name plus ".dll";
            // on a match the assembly already loaded is used and nothing is loaded from disk.
            if (string.Compare(Assembly, selfAssembly.GetName().Name + ".dll", true) == 0)
            {
                assembly = selfAssembly;
            }
            else
            {
                assembly = LoadAssembly(Assembly);
            }

            if (assembly == null)
            {
                Logger.Info(string.Format("Failed to load assembly: {0}", Assembly));
            }
            else
            {
                // The namespace and class are joined with a dot, so Namespace "A.B" and Class "C"
                // give "A.B.C".
                string fullClassName = $"{Namespace}.{Class}";
                Type type = assembly.GetType(fullClassName);
                if (type == null)
                {
                    Logger.Info(string.Format("Type {0} not found in assembly {1}", fullClassName, Assembly));
                }
                else
                {
                    object returnObject = null;
                    var parameters = (Parameters ?? string.Empty).Split(new[] { "," }, StringSplitOptions.RemoveEmptyEntries);
                    try
                    {
                        // The instance call needs a public parameterless constructor and an instance
                        // method; static classes, types without one and static methods throw here and
                        // fall through to the static attempt below.
                        var instance = Activator.CreateInstance(type);
                        // InvokeMember picks the public instance method by name and by the number
                        // and types of the string arguments, so a count that fits no overload
                        // throws and falls through to the static attempt.
                        returnObject = type.InvokeMember(Method, BindingFlags.InvokeMethod | BindingFlags.Instance | BindingFlags.Public, null, instance, parameters);
                        result = true;
                    }
                    catch (Exception exInvokeMember)
                    {
                        try
                        {
                            // Reached on any failure of the instance path, including an exception
                            // thrown by the method itself; only static methods are called here, so
                            // no method is run twice.
                            returnObject = AddInManager.InvokeStaticFunction(type, Method, parameters);
                            result = true;
                        }
                        catch (Exception exInvokeStaticFunction)
                        {
                            // The combined text holds the full instance-path exception but only
                            // the message of the static-path exception. It is logged before the
                            // static-path exception is rethrown, so the log shows why both paths
                            // failed.
                            returnObject = $"Exception in executing method. InvokeMember error: {exInvokeMember}. InvokeStaticFunction error: {exInvokeStaticFunction.Message}";
                            Logger.Info($"Method {Namespace}.{Class}.{Method} returned: {(returnObject == null ? "Nothing" : returnObject.ToString())}");
                            throw exInvokeStaticFunction;
                        }
                    }
                    
                    // Reached only after a successful call; a void method or a null return is
                    // logged as "Nothing".
                    Logger.Info($"Method {Namespace}.{Class}.{Method} returned: {(returnObject == null ? "Nothing" : returnObject.ToString())}");
                }
            }

            return result;
        }

        private void SetupLogging()
        {
            // Without a task name every run writes to the same "empty.log". Otherwise each run
            // gets its own file: ";" in the name becomes "--", the name is passed through
            // MakeSafeFileName, and a timestamp is appended. The timestamp uses FFFFFFF, which
            // drops trailing zeros of the fraction, so file name lengths can vary.
            string filename = "empty.log";
            if (!string.IsNullOrEmpty(ScheduledTaskName))
            {
                filename = (Task.MakeSafeFileName(ScheduledTaskName.Replace(";", "--")) + DateTime.Now.ToString("yyyyMMdd-HHmmssFFFFFFF") + ".log");
            }
            // Every run logs under the "ScheduledTasks" category, with the file name chosen above.
            Logger = LogManager.Current.GetLogger("ScheduledTasks", filename);
        }
    }
}
