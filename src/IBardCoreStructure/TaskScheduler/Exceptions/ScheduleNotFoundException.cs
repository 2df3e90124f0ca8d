using System;

namespace IBardCoreStructure.TaskScheduler.Exceptions
{
    public class ScheduleNotFoundException : Exception
    {
        public ScheduleNotFoundException(Exception inner, long scheduleId) { }
    }
}
