using System;

namespace IBardCoreStructure.TaskScheduler.Enums
{
    [Flags]
    public enum DaysOfTheWeek : short
    {
        Sunday,
        Monday,
        Tuesday,
        Wednesday,
        Thursday,
        Friday,
        Saturday,
    }
}
