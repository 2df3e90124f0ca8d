using System;

namespace IBardCoreStructure.TaskScheduler.Exceptions
{
    public class ScheduleNotFoundException : Exception
    {
        public ScheduleNotFoundException(Exception inner, long scheduleId) : base("Schedule " + scheduleId + " not found", inner) { }
    }
}
