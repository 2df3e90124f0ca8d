using System;

namespace IBardCoreStructure.TaskScheduler
{
    public class DailyTrigger : Trigger
    {
        public TimeSpan BeginTime { get; set; }
        public short DaysInterval { get; set; }
    }
}
