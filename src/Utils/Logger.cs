using System;
using System.Globalization;
using System.IO;
using System.Threading;

namespace Utils
{
    /// <summary>
    /// Writes lines to the profile's log file. The calls that carry an <see cref="ILoggedUserContext"/>
    /// write to <see cref="LogFileName"/> in its profile directory; the others write to <see cref="LogFilePath"/>.
    /// Without a file the lines go to Console.Error. Logging never throws.
    /// </summary>
    public static class Logger
    {
        /// <summary>
        /// The name of the log file inside a profile directory
        /// </summary>
        public const string LogFileName = "IBard.log";

        private static readonly object writeLock = new object();
        private static volatile string logFilePath;

        /// <summary>
        /// The log file of the calls without a user context (set by the start); null writes to Console.Error
        /// </summary>
        public static string LogFilePath
        {
            get { return logFilePath; }
            set { logFilePath = value; }
        }

        public static void WriteException(Exception exception)
        {
            Write(LogFilePath, DescribeException(exception));
        }

        public static void WriteException(ILoggedUserContext context, Exception exception)
        {
            Write(GetPath(context), DescribeException(exception));
        }

        public static void WriteText(string format, object[] args)
        {
            Write(LogFilePath, FormatText(format, args));
        }

        public static void WriteText(ILoggedUserContext context, string text)
        {
            Write(GetPath(context), text);
        }

        private static string GetPath(ILoggedUserContext context)
        {
            string profileDir = context == null ? null : context.ProfileDirPath;
            return string.IsNullOrEmpty(profileDir) ? LogFilePath : Path.Combine(profileDir, LogFileName);
        }

        private static string DescribeException(Exception exception)
        {
            return exception == null ? "(null exception)" : exception.ToString();
        }

        private static string FormatText(string format, object[] args)
        {
            if (format == null)
                return string.Empty;
            if (args == null || args.Length == 0)
                return format;
            try
            {
                return string.Format(CultureInfo.InvariantCulture, format, args);
            }
            catch (FormatException)
            {
                return format + " [" + string.Join(", ", Array.ConvertAll(args, a => Convert.ToString(a, CultureInfo.InvariantCulture))) + "]";
            }
        }

        private static void Write(string path, string text)
        {
            string line = string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}{3}",
                DateTime.Now, Thread.CurrentThread.ManagedThreadId, text, Environment.NewLine);
            lock (writeLock)
            {
                if (!string.IsNullOrEmpty(path))
                {
                    try
                    {
                        string directory = Path.GetDirectoryName(Path.GetFullPath(path));
                        if (!string.IsNullOrEmpty(directory))
                            Directory.CreateDirectory(directory);
                        File.AppendAllText(path, line);
                        return;
                    }
                    catch (Exception ex)
                    {
                        line = "(log file " + path + " not writable: " + ex.Message + ") " + line;
                    }
                }
                try
                {
                    Console.Error.Write(line);
                }
                catch (Exception)
                {
                    // nowhere left to log to
                }
            }
        }
    }
}
