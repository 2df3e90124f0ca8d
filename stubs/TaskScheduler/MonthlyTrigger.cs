using System;

namespace TaskScheduler
{
    public class MonthlyTrigger : Trigger
    {
        public MonthlyTrigger(short hour, short minutes, int[] daysOfMonth, MonthsOfTheYear months) { }
    }
}
