/*
 * Read-only summary of a stored schedule: its id, name, type and default flag.
 */
using System;

namespace IBardCoreStructure.TaskScheduler
{
    public interface IScheduleDescriptor
    {
        long ProfileId { get; }
        string Name { get; }
        ScheduleType Type { get; }
        bool IsDefaultProfile { get; }
    }
}
