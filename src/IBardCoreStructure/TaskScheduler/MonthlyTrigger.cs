/*
 * Time-of-day trigger that fires on chosen days of the month. The days are held as 31 flags, where
 * index 0 is day 1, and all flags start false.
 */
using System;

namespace IBardCoreStructure.TaskScheduler
{
    [Serializable]
    public class MonthlyTrigger : TimeOfDayTrigger
    {
        // DaysOfMonth[0] is the 1st of the month.
        private const int MaxDaysInMonth = 31;

        public MonthlyTrigger()
        {
            DaysOfMonth = new bool[MaxDaysInMonth];
        }

        public bool[] DaysOfMonth { get; set; }

        public override void Accept(ITriggerVisitor visitor)
        {
            visitor.Visit(this);
        }
    }
}
