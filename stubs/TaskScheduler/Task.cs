// Stands in for the Windows Task Scheduler 1.0 library (tasks kept as files in a folder; it launches nothing).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace TaskScheduler
{
    /// <summary>
    /// A task: what it would run and its triggers. Save() writes it to its file
    /// (lines "Key=value", values URI-escaped, one "Trigger=" line per trigger). Tag stays in memory.
    /// </summary>
    public class Task : IDisposable
    {
        private readonly string _path;
        private bool _closed;

        internal Task(string name, string path)
        {
            Name = name;
            _path = path;
            ApplicationName = string.Empty;
            Parameters = string.Empty;
            WorkingDirectory = string.Empty;
            AccountName = string.Empty;
            Creator = Environment.UserName;
            Triggers = new TriggerList();
        }

        public string Name { get; private set; }
        public string ApplicationName { get; set; }
        public string Parameters { get; set; }
        public string WorkingDirectory { get; set; }
        public string AccountName { get; private set; }
        public string Creator { get; set; }

        /// <summary>The stand-in launches nothing, so no run has ended: 0.</summary>
        public int ExitCode
        {
            get { return 0; }
        }

        /// <summary>The stand-in launches nothing, so the task never ran: DateTime.MinValue.</summary>
        public DateTime MostRecentRunTime
        {
            get { return DateTime.MinValue; }
        }

        /// <summary>The earliest start of all triggers after the current time; DateTime.MinValue when none.</summary>
        public DateTime NextRunTime
        {
            get { return NextRunTimeAfter(DateTime.Now); }
        }

        public TaskFlags Flags { get; set; }
        public bool Hidden { get; set; }
        public short IdleWaitMinutes { get; set; }
        public object Tag { get; set; }
        public TriggerList Triggers { get; private set; }

        internal DateTime NextRunTimeAfter(DateTime now)
        {
            DateTime? next = Triggers.Items
                .Select(t => t.NextRunTimeAfter(now))
                .Where(t => t.HasValue)
                .Min();
            return next ?? DateTime.MinValue;
        }

        public void SetAccountInformation(string accountName, string password)
        {
            CheckOpen();
            // The password is not kept: the stand-in runs nothing under any account.
            AccountName = accountName ?? string.Empty;
        }

        public void Save()
        {
            CheckOpen();
            var lines = new List<string>
            {
                Line("ApplicationName", ApplicationName),
                Line("Parameters", Parameters),
                Line("WorkingDirectory", WorkingDirectory),
                Line("AccountName", AccountName),
                Line("Creator", Creator),
                Line("Flags", ((int)Flags).ToString(CultureInfo.InvariantCulture)),
                Line("Hidden", Hidden.ToString(CultureInfo.InvariantCulture)),
                Line("IdleWaitMinutes", IdleWaitMinutes.ToString(CultureInfo.InvariantCulture)),
            };
            lines.AddRange(Triggers.Items.Select(t => Line("Trigger", t.ToText())));
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            // Writes plain text lines, unlike the library, whose saved .job file is the Windows
            // Task Scheduler's binary job format.
            File.WriteAllLines(_path, lines);
        }

        internal static Task Load(string name, string path)
        {
            var task = new Task(name, path);
            foreach (string line in File.ReadAllLines(path))
            {
                int equals = line.IndexOf('=');
                if (equals < 0)
                {
                    continue;
                }
                string value = Uri.UnescapeDataString(line.Substring(equals + 1));
                switch (line.Substring(0, equals))
                {
                    case "ApplicationName":
                        task.ApplicationName = value;
                        break;
                    case "Parameters":
                        task.Parameters = value;
                        break;
                    case "WorkingDirectory":
                        task.WorkingDirectory = value;
                        break;
                    case "AccountName":
                        task.AccountName = value;
                        break;
                    case "Creator":
                        task.Creator = value;
                        break;
                    case "Flags":
                        task.Flags = (TaskFlags)int.Parse(value, CultureInfo.InvariantCulture);
                        break;
                    case "Hidden":
                        task.Hidden = bool.Parse(value);
                        break;
                    case "IdleWaitMinutes":
                        task.IdleWaitMinutes = short.Parse(value, CultureInfo.InvariantCulture);
                        break;
                    case "Trigger":
                        task.Triggers.Add(Trigger.FromText(value));
                        break;
                }
            }
            return task;
        }

        private static string Line(string key, string value)
        {
            return key + "=" + Uri.EscapeDataString(value ?? string.Empty);
        }

        private void CheckOpen()
        {
            if (_closed)
            {
                throw new ObjectDisposedException("Task " + Name);
            }
        }

        /// <summary>
        /// Only sets a flag, after which SetAccountInformation and Save throw; the library's Close
        /// releases the underlying COM task object.
        /// </summary>
        public void Close()
        {
            _closed = true;
        }

        public void Dispose()
        {
            Close();
        }
    }
}
