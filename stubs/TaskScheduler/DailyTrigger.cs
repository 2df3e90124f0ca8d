// Stands in for the Windows Task Scheduler 1.0 library (tasks kept as files in a folder; it launches nothing).
using System;
using System.Globalization;

namespace TaskScheduler
{
    /// <summary>Starts every daysInterval days from its begin date.</summary>
    public class DailyTrigger : Trigger
    {
        private readonly short _daysInterval;

        public DailyTrigger(short hour, short minutes, short daysInterval)
            : base(hour, minutes)
        {
            if (daysInterval < 1)
            {
                throw new ArgumentOutOfRangeException("daysInterval", daysInterval, "The days interval must be at least 1.");
            }
            _daysInterval = daysInterval;
        }

        internal override bool StartsOn(DateTime day)
        {
            return day >= BeginDate && (day - BeginDate).Days % _daysInterval == 0;
        }

        internal override int MaximumDaysBetweenStarts
        {
            get { return _daysInterval; }
        }

        internal override string Kind
        {
            get { return "Daily"; }
        }

        internal override string[] KindFields()
        {
            return new[] { _daysInterval.ToString(CultureInfo.InvariantCulture) };
        }
    }
}
