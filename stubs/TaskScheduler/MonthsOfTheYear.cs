using System;

namespace TaskScheduler
{
    [Flags]
    public enum MonthsOfTheYear : short
    {
        January,
        February,
        March,
        April,
        May,
        June,
        July,
        August,
        September,
        October,
        November,
        December,
    }
}
