using System;

namespace TaskScheduler
{
    public class ScheduledTasks : IDisposable
    {
        public Task CreateTask(string name) { throw new NotImplementedException(); }
        public Task OpenTask(string name) { throw new NotImplementedException(); }
        public bool DeleteTask(string name) { throw new NotImplementedException(); }
        public string[] GetTaskNames() { throw new NotImplementedException(); }
        public void Dispose() { throw new NotImplementedException(); }
    }
}
