/*
 * Checks how SchedulesMigration.Migrate turns a legacy week grid of hourly flags into a Schedule:
 * set hours on a day form windows, identical windows on several days share a weekly trigger, a
 * full week gives one daily trigger, and a database grid gets the Database type, a DB name prefix
 * and full backups.
 */
using System;
using System.Linq;
using IBard.SQLServerDatabaseBackup.BackupConfiguration;
using IBardCoreStructure.DataElements;
using IBardCoreStructure.TaskScheduler;
using IBardCoreStructure.TaskScheduler.Enums;
using Xunit;
using ZaldaVia.TaskScheduler;

namespace IBard.Core.Tests
{
    public class SchedulesMigrationTests
    {
        /// <summary>
        /// Sets each hour from From up to but not including To on the given day, so (Tuesday, 21,
        /// 24) sets 21, 22 and 23; every grid is named "Nightly".
        /// </summary>
        private static T Grid<T>(long profileId, params (DayOfWeek Day, int From, int To)[] runs) where T : BaseScheduleData, new()
        {
            var data = new T { ProfileId = profileId, UserFriendlyName = "Nightly" };
            foreach (var run in runs)
            {
                for (int hour = run.From; hour < run.To; hour++)
                {
                    data[hour, run.Day] = true;
                }
            }
            return data;
        }

        [Fact]
        public void BackupWindowsAreTheRunsOfSetHoursOfTheDay()
        {
            var data = Grid<BaseScheduleData>(5, (DayOfWeek.Tuesday, 0, 2), (DayOfWeek.Tuesday, 5, 6), (DayOfWeek.Tuesday, 21, 24), (DayOfWeek.Monday, 0, 24));

            // Traced from the Tuesday runs: hours 0 and 1 give begin 0 and duration 2, hour 5
            // alone gives duration 0, and hours 21 to 23 give begin 21 and duration 3; Monday's
            // full day does not leak in, and Sunday with no hours yields no window.
            var windows = data.GetBackupWindowsEnumerator(DayOfWeek.Tuesday).Select(w => (w.Begin.TotalHours, w.Duration.TotalHours)).ToArray();

            // a one-hour window is a single run: zero duration
            Assert.Equal(new[] { (0.0, 2.0), (5.0, 0.0), (21.0, 3.0) }, windows);
            Assert.Empty(data.GetBackupWindowsEnumerator(DayOfWeek.Sunday));
        }

        [Fact]
        public void FullWeekGridGivesOneDailyTrigger()
        {
            // Every hour of every day set becomes one daily trigger from midnight that repeats
            // every 15 minutes over 24 hours, typed AppBackup.
            var data = Grid<BaseScheduleData>(1, Enum.GetValues(typeof(DayOfWeek)).Cast<DayOfWeek>().Select(d => (d, 0, 24)).ToArray());

            Schedule schedule = SchedulesMigration.Migrate(data);

            Assert.Equal(ScheduleType.AppBackup, schedule.Type);
            var trigger = Assert.IsType<DailyTrigger>(Assert.Single(schedule.Triggers));
            Assert.Equal(TimeSpan.Zero, trigger.BeginTime);
            Assert.Equal(1, trigger.DaysInterval);
            Assert.True(trigger.RepeatInterval.Enabled);
            Assert.Equal(TimeSpan.FromHours(24), trigger.RepeatInterval.DurationSpan);
            Assert.Equal(TimeSpan.FromMinutes(15), trigger.RepeatInterval.RepeatSpan);
        }

        [Fact]
        public void SameWindowsOnSeveralDaysShareOneWeeklyTrigger()
        {
            // Monday and Wednesday share the window 8 to 11, so one trigger covers both with a
            // 3-hour duration; Friday's lone hour gets its own trigger with zero duration, and the
            // partial grid keeps type Undefined and its name.
            var data = Grid<BaseScheduleData>(7, (DayOfWeek.Monday, 8, 11), (DayOfWeek.Wednesday, 8, 11), (DayOfWeek.Friday, 20, 21));

            Schedule schedule = SchedulesMigration.Migrate(data);

            Assert.Equal(ScheduleType.Undefined, schedule.Type);
            Assert.Equal("Nightly", schedule.Name);
            var triggers = schedule.Triggers.Cast<WeeklyTrigger>().OrderBy(t => t.BeginTime).ToArray();
            Assert.Equal(2, triggers.Length);
            Assert.Equal(TimeSpan.FromHours(8), triggers[0].BeginTime);
            Assert.Equal(DaysOfTheWeek.Monday | DaysOfTheWeek.Wednesday, triggers[0].WeekDays);
            Assert.Equal(TimeSpan.FromHours(3), triggers[0].RepeatInterval.DurationSpan);
            Assert.Equal(TimeSpan.FromHours(20), triggers[1].BeginTime);
            Assert.Equal(DaysOfTheWeek.Friday, triggers[1].WeekDays);
            Assert.Equal(TimeSpan.Zero, triggers[1].RepeatInterval.DurationSpan);
        }

        [Fact]
        public void SystemDatabaseGridRepeatsHourlyOnlyInLongerWindows()
        {
            // Sunday hours 1 to 3 form a longer window that repeats hourly, while Saturday's lone
            // hour 22 does not repeat; the database grid's name gains a DB prefix and each trigger
            // makes full backups.
            var data = Grid<DBBackupScheduleData>(1, (DayOfWeek.Sunday, 1, 4), (DayOfWeek.Saturday, 22, 23));

            Schedule schedule = SchedulesMigration.Migrate(data);

            Assert.Equal(ScheduleType.Database, schedule.Type);
            Assert.Equal("DBNightly", schedule.Name);
            var triggers = schedule.Triggers.Cast<WeeklyTrigger>().OrderBy(t => t.BeginTime).ToArray();
            Assert.Equal(DaysOfTheWeek.Sunday, triggers[0].WeekDays);
            Assert.True(triggers[0].RepeatInterval.Enabled);
            Assert.Equal(TimeSpan.FromHours(1), triggers[0].RepeatInterval.RepeatSpan);
            Assert.Equal(DaysOfTheWeek.Saturday, triggers[1].WeekDays);
            Assert.False(triggers[1].RepeatInterval.Enabled);
            Assert.All(triggers, t => Assert.Equal(DBBackupOptions.DBBackupType.Full, t.DBBackupOptions.Type));
        }
    }
}
