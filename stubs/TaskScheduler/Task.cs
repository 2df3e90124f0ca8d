using System;

namespace TaskScheduler
{
    public class Task : IDisposable
    {
        public string Name { get; set; }
        public string ApplicationName { get; set; }
        public string Parameters { get; set; }
        public string WorkingDirectory { get; set; }
        public string AccountName { get; set; }
        public string Creator { get; set; }
        public int ExitCode { get; set; }
        public DateTime MostRecentRunTime { get; set; }
        public DateTime NextRunTime { get; set; }
        public TaskFlags Flags { get; set; }
        public bool Hidden { get; set; }
        public short IdleWaitMinutes { get; set; }
        public object Tag { get; set; }
        public TriggerList Triggers { get; set; }
        public void SetAccountInformation(string accountName, string password) { throw new NotImplementedException(); }
        public void Save() { throw new NotImplementedException(); }
        public void Close() { throw new NotImplementedException(); }
        public void Dispose() { throw new NotImplementedException(); }
    }
}
