/*
 * Time-of-day trigger that fires on the chosen weekdays every WeeksInterval weeks, 1 by default.
 */
using IBardCoreStructure.TaskScheduler.Enums;
using System;

namespace IBardCoreStructure.TaskScheduler
{
    [Serializable]
    public class WeeklyTrigger : TimeOfDayTrigger
    {
        public WeeklyTrigger()
        {
            WeeksInterval = 1;
        }

        public DaysOfTheWeek WeekDays { get; set; }
        public short WeeksInterval { get; set; }

        public void IncludeDay(DayOfWeek day)
        {
            // DayOfWeek counts Sunday as 0, so shifting 1 by it gives the matching flag: Wednesday
            // (3) becomes 0x08. The OR keeps the days already included, and including a day twice
            // changes nothing.
            WeekDays |= (DaysOfTheWeek)(1 << (int)day);
        }

        public override void Accept(ITriggerVisitor visitor)
        {
            visitor.Visit(this);
        }
    }
}
