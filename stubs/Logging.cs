// Stand-in for the host CMS: a logger that appends each message as a line to
// Logs/<category>/<name> under the base directory.
using System;
using System.IO;

namespace Dynamicweb.Logging
{
    public interface ILogger
    {
        void Info(string message);
    }

    public class LogManager
    {
        public static LogManager Current { get; } = new LogManager();

        public ILogger GetLogger(string category, string name)
        {
            string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs", category);
            Directory.CreateDirectory(folder);
            return new FileLogger(Path.Combine(folder, name));
        }

        private class FileLogger : ILogger
        {
            private readonly string path;

            public FileLogger(string path)
            {
                this.path = path;
            }

            public void Info(string message)
            {
                File.AppendAllText(path, message + Environment.NewLine);
            }
        }
    }
}
