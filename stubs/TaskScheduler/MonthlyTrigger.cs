// Stands in for the Windows Task Scheduler 1.0 library (tasks kept as files in a folder; it launches nothing).
using System;
using System.Globalization;
using System.Linq;

namespace TaskScheduler
{
    /// <summary>Starts on the chosen days of the chosen months; a day a month lacks (say the 31st of April) is skipped.</summary>
    public class MonthlyTrigger : Trigger
    {
        private readonly int[] _daysOfMonth;
        private readonly MonthsOfTheYear _months;

        public MonthlyTrigger(short hour, short minutes, int[] daysOfMonth, MonthsOfTheYear months)
            : base(hour, minutes)
        {
            if (daysOfMonth == null || daysOfMonth.Length == 0 || daysOfMonth.Any(d => d < 1 || d > 31))
            {
                throw new ArgumentOutOfRangeException("daysOfMonth", "Choose at least one day, each from 1 to 31.");
            }
            if (((int)months & 0xFFF) == 0 || ((int)months & ~0xFFF) != 0)
            {
                throw new ArgumentOutOfRangeException("months", months, "Choose at least one month and no other bits.");
            }
            _daysOfMonth = daysOfMonth.Distinct().OrderBy(d => d).ToArray();
            _months = months;
        }

        internal override bool StartsOn(DateTime day)
        {
            var monthFlag = (MonthsOfTheYear)(1 << (day.Month - 1));
            return day >= BeginDate && (_months & monthFlag) != 0 && _daysOfMonth.Contains(day.Day);
        }

        internal override int MaximumDaysBetweenStarts
        {
            // A February 29th alone comes back at most eight years later.
            get { return 366 * 9; }
        }

        internal override string Kind
        {
            get { return "Monthly"; }
        }

        internal override string[] KindFields()
        {
            return new[]
            {
                string.Join(",", _daysOfMonth.Select(d => d.ToString(CultureInfo.InvariantCulture))),
                ((short)_months).ToString(CultureInfo.InvariantCulture),
            };
        }
    }
}
