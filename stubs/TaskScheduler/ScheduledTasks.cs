// Stands in for the Windows Task Scheduler 1.0 library (tasks kept as files in a folder; it launches nothing).
using System;
using System.IO;
using System.Linq;

namespace TaskScheduler
{
    /// <summary>
    /// The scheduler: one file "&lt;name&gt;.job" per task in the folder ScheduledTasks.Directory.
    /// As with the real library, GetTaskNames gives names with ".job", and the other methods take a name with or without it.
    /// </summary>
    public class ScheduledTasks : IDisposable
    {
        private const string Extension = ".job";
        private readonly string _folder;
        private bool _disposed;

        public ScheduledTasks()
        {
            _folder = Directory;
        }

        /// <summary>The tasks folder for new ScheduledTasks (the agent sets it from its settings).</summary>
        public static string Directory { get; set; }

        public Task CreateTask(string name)
        {
            string taskName = CheckName(name);
            string path = PathOf(taskName);
            if (File.Exists(path))
            {
                throw new ArgumentException("A task named \"" + taskName + "\" already exists.", "name");
            }
            return new Task(taskName, path);
        }

        public Task OpenTask(string name)
        {
            string taskName = CheckName(name);
            string path = PathOf(taskName);
            return File.Exists(path) ? Task.Load(taskName, path) : null;
        }

        public bool DeleteTask(string name)
        {
            string path = PathOf(CheckName(name));
            if (!File.Exists(path))
            {
                return false;
            }
            File.Delete(path);
            return true;
        }

        public string[] GetTaskNames()
        {
            CheckNotDisposed();
            if (!System.IO.Directory.Exists(_folder))
            {
                return new string[0];
            }
            return System.IO.Directory.GetFiles(_folder, "*" + Extension)
                .Select(Path.GetFileName)
                .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }

        public void Dispose()
        {
            _disposed = true;
        }

        private string CheckName(string name)
        {
            CheckNotDisposed();
            if (name != null && name.EndsWith(Extension, StringComparison.OrdinalIgnoreCase))
            {
                name = name.Substring(0, name.Length - Extension.Length);
            }
            if (string.IsNullOrEmpty(name) || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || name.IndexOfAny(new[] { '\\', '/', ':' }) >= 0)
            {
                throw new ArgumentException("Not a valid task name: \"" + name + "\".", "name");
            }
            return name;
        }

        private string PathOf(string taskName)
        {
            return Path.Combine(_folder, taskName + Extension);
        }

        private void CheckNotDisposed()
        {
            if (_disposed)
            {
                throw new ObjectDisposedException("ScheduledTasks");
            }
        }
    }
}
