using IBardCoreStructure.TaskScheduler.Enums;
using System;

namespace IBardCoreStructure.TaskScheduler
{
    public class WeeklyTrigger : Trigger
    {
        public TimeSpan BeginTime { get; set; }
        public DaysOfTheWeek WeekDays { get; set; }
        public short WeeksInterval { get; set; }
        public void IncludeDay(DayOfWeek day) { throw new NotImplementedException(); }
    }
}
