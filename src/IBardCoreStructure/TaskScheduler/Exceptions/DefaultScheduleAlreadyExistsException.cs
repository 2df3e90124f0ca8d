/*
 * Serializable exception with a fixed message, raised when a default schedule of the given type
 * already exists.
 */
using System;

namespace IBardCoreStructure.TaskScheduler.Exceptions
{
    [Serializable]
    public class DefaultScheduleAlreadyExistsException : Exception
    {
        public DefaultScheduleAlreadyExistsException()
            : base("A default schedule of this type already exists.")
        {
        }
    }
}
