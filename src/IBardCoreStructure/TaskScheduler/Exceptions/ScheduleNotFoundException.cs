/*
 * Serializable exception whose message names the missing schedule id and whose InnerException is
 * the exception that caused it.
 */
using System;

namespace IBardCoreStructure.TaskScheduler.Exceptions
{
    [Serializable]
    public class ScheduleNotFoundException : Exception
    {
        public ScheduleNotFoundException(Exception inner, long scheduleId)
            : base(string.Format("Schedule {0} was not found.", scheduleId), inner)
        {
        }
    }
}
