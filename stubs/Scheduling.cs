// Stand-in for the host CMS: the scheduled-task base class, whose Run() the scheduler calls, and
// the file name helper that src/MethodAddIn.cs uses.
using System.IO;

namespace Dynamicweb.Scheduling
{
    public abstract class BaseScheduledTaskAddIn
    {
        // Set by the scheduler to the task's name.
        public string ScheduledTaskName { get; set; }

        public abstract bool Run();
    }

    public static class Task
    {
        public static string MakeSafeFileName(string name)
        {
            foreach (char c in Path.GetInvalidFileNameChars())
            {
                name = name.Replace(c, '_');
            }
            return name;
        }
    }
}
