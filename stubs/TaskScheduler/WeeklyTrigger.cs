// Stands in for the Windows Task Scheduler 1.0 library (tasks kept as files in a folder; it launches nothing).
using System;
using System.Globalization;

namespace TaskScheduler
{
    /// <summary>Starts on the chosen days of every weeksInterval-th week (weeks begin on Sunday) from the week of its begin date.</summary>
    public class WeeklyTrigger : Trigger
    {
        private readonly DaysOfTheWeek _daysOfTheWeek;
        private readonly short _weeksInterval;

        public WeeklyTrigger(short hour, short minutes, DaysOfTheWeek daysOfTheWeek, short weeksInterval)
            : base(hour, minutes)
        {
            if (((int)daysOfTheWeek & 0x7F) == 0 || ((int)daysOfTheWeek & ~0x7F) != 0)
            {
                throw new ArgumentOutOfRangeException("daysOfTheWeek", daysOfTheWeek, "Choose at least one day of the week and no other bits.");
            }
            if (weeksInterval < 1)
            {
                throw new ArgumentOutOfRangeException("weeksInterval", weeksInterval, "The weeks interval must be at least 1.");
            }
            _daysOfTheWeek = daysOfTheWeek;
            _weeksInterval = weeksInterval;
        }

        internal override bool StartsOn(DateTime day)
        {
            if (day < BeginDate)
            {
                return false;
            }
            var dayFlag = (DaysOfTheWeek)(1 << (int)day.DayOfWeek);
            if ((_daysOfTheWeek & dayFlag) == 0)
            {
                return false;
            }
            int weeks = (WeekStart(day) - WeekStart(BeginDate)).Days / 7;
            return weeks % _weeksInterval == 0;
        }

        private static DateTime WeekStart(DateTime day)
        {
            return day.Date.AddDays(-(int)day.DayOfWeek);
        }

        internal override int MaximumDaysBetweenStarts
        {
            get { return 7 * _weeksInterval + 7; }
        }

        internal override string Kind
        {
            get { return "Weekly"; }
        }

        internal override string[] KindFields()
        {
            return new[]
            {
                ((short)_daysOfTheWeek).ToString(CultureInfo.InvariantCulture),
                _weeksInterval.ToString(CultureInfo.InvariantCulture),
            };
        }
    }
}
