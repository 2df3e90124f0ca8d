using System;

namespace TaskScheduler
{
    [Flags]
    public enum DaysOfTheWeek
    {
    }
}
