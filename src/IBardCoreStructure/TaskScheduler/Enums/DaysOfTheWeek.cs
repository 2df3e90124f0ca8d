using System;

namespace IBardCoreStructure.TaskScheduler.Enums
{
    /// <summary>
    /// Days of the week as bit flags, with the values of the Windows Task Scheduler
    /// (TriggersConverter casts them to TaskScheduler.DaysOfTheWeek).
    /// </summary>
    [Flags]
    public enum DaysOfTheWeek : short
    {
        Sunday = 0x01,
        Monday = 0x02,
        Tuesday = 0x04,
        Wednesday = 0x08,
        Thursday = 0x10,
        Friday = 0x20,
        Saturday = 0x40,
    }
}
