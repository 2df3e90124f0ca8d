// Stands in for the Windows Task Scheduler 1.0 library (tasks kept as files in a folder; it launches nothing).
using System;
using System.Globalization;
using System.Linq;

namespace TaskScheduler
{
    /// <summary>
    /// When a task runs: a start time on the days the concrete trigger chooses, from its begin date
    /// (the day it was made), repeated every IntervalMinutes for DurationMinutes when both are set.
    /// </summary>
    public abstract class Trigger
    {
        private const string DateFormat = "yyyy-MM-dd";

        protected Trigger(short hour, short minutes)
        {
            if (hour < 0 || hour > 23)
            {
                throw new ArgumentOutOfRangeException("hour", hour, "The hour must be from 0 to 23.");
            }
            if (minutes < 0 || minutes > 59)
            {
                throw new ArgumentOutOfRangeException("minutes", minutes, "The minutes must be from 0 to 59.");
            }
            Hour = hour;
            Minutes = minutes;
            BeginDate = DateTime.Today;
        }

        public int DurationMinutes { get; set; }
        public int IntervalMinutes { get; set; }

        internal short Hour { get; private set; }
        internal short Minutes { get; private set; }
        internal DateTime BeginDate { get; set; }

        /// <summary>Whether the trigger starts on the given day (the day's date, no time).</summary>
        internal abstract bool StartsOn(DateTime day);

        /// <summary>The longest span of days between two starts, so a search knows when to give up.</summary>
        internal abstract int MaximumDaysBetweenStarts { get; }

        internal abstract string Kind { get; }

        /// <summary>The kind's own fields, written as text after the common ones.</summary>
        internal abstract string[] KindFields();

        /// <summary>The first start strictly after now, or null when the trigger has none.</summary>
        internal virtual DateTime? NextRunTimeAfter(DateTime now)
        {
            bool repeats = IntervalMinutes > 0 && DurationMinutes > 0;
            // A repetition window opened on an earlier day may still be open now.
            int daysBack = repeats ? DurationMinutes / (24 * 60) + 1 : 0;
            DateTime first = now.Date.AddDays(-daysBack);
            if (first < BeginDate)
            {
                first = BeginDate;
            }
            DateTime last = now.Date.AddDays(MaximumDaysBetweenStarts + 1);
            DateTime? best = null;
            for (DateTime day = first; day <= last; day = day.AddDays(1))
            {
                if (!StartsOn(day))
                {
                    continue;
                }
                DateTime start = day.AddHours(Hour).AddMinutes(Minutes);
                DateTime? candidate = null;
                if (start > now)
                {
                    candidate = start;
                }
                else if (repeats)
                {
                    long next = (long)Math.Floor((now - start).TotalMinutes / IntervalMinutes) + 1;
                    if (next * IntervalMinutes < DurationMinutes)
                    {
                        candidate = start.AddMinutes(next * IntervalMinutes);
                    }
                }
                if (candidate.HasValue && (!best.HasValue || candidate.Value < best.Value))
                {
                    best = candidate;
                }
                if (start > now)
                {
                    break;
                }
            }
            return best;
        }

        internal string ToText()
        {
            var fields = new[]
            {
                Kind,
                BeginDate.ToString(DateFormat, CultureInfo.InvariantCulture),
                Hour.ToString(CultureInfo.InvariantCulture),
                Minutes.ToString(CultureInfo.InvariantCulture),
                DurationMinutes.ToString(CultureInfo.InvariantCulture),
                IntervalMinutes.ToString(CultureInfo.InvariantCulture),
            };
            return string.Join(" ", fields.Concat(KindFields()));
        }

        internal static Trigger FromText(string text)
        {
            string[] f = text.Split(' ');
            short hour = Short(f[2]);
            short minutes = Short(f[3]);
            Trigger trigger;
            switch (f[0])
            {
                case "Daily":
                    trigger = new DailyTrigger(hour, minutes, Short(f[6]));
                    break;
                case "Weekly":
                    trigger = new WeeklyTrigger(hour, minutes, (DaysOfTheWeek)Short(f[6]), Short(f[7]));
                    break;
                case "Monthly":
                    int[] days = f[6].Split(',').Select(d => int.Parse(d, CultureInfo.InvariantCulture)).ToArray();
                    trigger = new MonthlyTrigger(hour, minutes, days, (MonthsOfTheYear)Short(f[7]));
                    break;
                case "OnIdle":
                    trigger = new OnIdleTrigger();
                    break;
                default:
                    throw new FormatException("Unknown trigger kind: " + f[0]);
            }
            trigger.BeginDate = DateTime.ParseExact(f[1], DateFormat, CultureInfo.InvariantCulture);
            trigger.DurationMinutes = int.Parse(f[4], CultureInfo.InvariantCulture);
            trigger.IntervalMinutes = int.Parse(f[5], CultureInfo.InvariantCulture);
            return trigger;
        }

        private static short Short(string text)
        {
            return short.Parse(text, CultureInfo.InvariantCulture);
        }
    }
}
