using System;

namespace IBardCoreStructure.TaskScheduler
{
    public class RepeatInterval
    {
        public bool Enabled { get; set; }
        public TimeSpan DurationSpan { get; set; }
        public TimeSpan RepeatSpan { get; set; }
        public object Clone() { throw new NotImplementedException(); }
    }
}
