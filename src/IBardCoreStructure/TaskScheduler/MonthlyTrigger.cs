using System;

namespace IBardCoreStructure.TaskScheduler
{
    public class MonthlyTrigger : Trigger
    {
        public TimeSpan BeginTime { get; set; }
        public bool[] DaysOfMonth { get; set; }
    }
}
