// Stands in for the Windows Task Scheduler 1.0 library (tasks kept as files in a folder; it launches nothing).
using System;

namespace TaskScheduler
{
    /// <summary>Starts when the computer is idle; it has no run time to foresee.</summary>
    public class OnIdleTrigger : Trigger
    {
        public OnIdleTrigger()
            : base(0, 0)
        {
        }

        internal override bool StartsOn(DateTime day)
        {
            return false;
        }

        internal override int MaximumDaysBetweenStarts
        {
            get { return 0; }
        }

        internal override DateTime? NextRunTimeAfter(DateTime now)
        {
            return null;
        }

        internal override string Kind
        {
            get { return "OnIdle"; }
        }

        internal override string[] KindFields()
        {
            return new string[0];
        }
    }
}
