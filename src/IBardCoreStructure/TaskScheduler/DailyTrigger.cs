/*
 * Time-of-day trigger that repeats every DaysInterval days, 1 by default. Accept hands the trigger
 * to the visitor's DailyTrigger overload.
 */
using System;

namespace IBardCoreStructure.TaskScheduler
{
    [Serializable]
    public class DailyTrigger : TimeOfDayTrigger
    {
        public DailyTrigger()
        {
            DaysInterval = 1;
        }

        public short DaysInterval { get; set; }

        public override void Accept(ITriggerVisitor visitor)
        {
            visitor.Visit(this);
        }
    }
}
