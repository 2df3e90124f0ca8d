using System;

namespace IBardCoreStructure.TaskScheduler.Exceptions
{
    public class DefaultScheduleAlreadyExistsException : Exception
    {
    }
}
