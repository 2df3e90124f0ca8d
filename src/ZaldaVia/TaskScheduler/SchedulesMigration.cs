/*
 * Converts a BaseScheduleData profile into a Schedule whose triggers reproduce the profile's
 * weekly backup windows. Migrate rejects a null profile, then calls CreateSchedule, which builds
 * the triggers through CreateTriggers, sets the name and, for profile id 1 only, the type. It then
 * sets every trigger's DB backup type to Full. CreateTriggers walks each day's backup windows, and
 * ConfigureTrigger merges windows with the same begin time and duration into one WeeklyTrigger by
 * adding the day. When that leaves one trigger covering all seven days, a single daily trigger
 * replaces it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IBard.SQLServerDatabaseBackup.BackupConfiguration;
using IBardCoreStructure.DataElements;
using IBardCoreStructure.TaskScheduler;
using IBardCoreStructure.TaskScheduler.Enums;

namespace ZaldaVia.TaskScheduler
{
	public class SchedulesMigration
	{
		private BaseScheduleData scheduleData;

		/// <summary>
		/// Migrates the specified schedule data.
		/// </summary>
		/// <param name="scheduleData">The schedule data.</param>
		/// <returns></returns>
		public static Schedule Migrate(BaseScheduleData scheduleData)
		{
			return new SchedulesMigration(scheduleData).CreateSchedule();
		}

		private SchedulesMigration(BaseScheduleData scheduleData)
		{
			if (scheduleData == null)
			{
				throw new ArgumentNullException("scheduleData");
			}
			this.scheduleData = scheduleData;
		}

		private Schedule CreateSchedule()
		{
			List<Trigger> triggers = CreateTriggers(this.scheduleData);
			Schedule schedule = new Schedule();
			// Profile id 1 marks a system schedule; only then is Type assigned, and a DB backup
			// name gets a "DB" prefix, so "Nightly" becomes "DBNightly".
			bool isSystemSchedule = scheduleData.ProfileId == 1L;
			schedule.Name = scheduleData.UserFriendlyName;
			if (isSystemSchedule)
			{
				//DB
				if (scheduleData is DBBackupScheduleData)
				{
					schedule.Type = ScheduleType.DBBackup;
					schedule.Name = "DB" + schedule.Name;
				}
				//APP
				else
				{
					schedule.Type = ScheduleType.AppBackup;
				}
			}
			foreach (var trigger in triggers)
			{
				// Applied to whichever trigger kinds were produced, daily or weekly, before they
				// are attached.
				trigger.DBBackupOptions.Type = IBardCoreStructure.TaskScheduler.DBBackupOptions.DBBackupType.Full;
			}
			foreach (Trigger trigger in triggers)
			{
				schedule.Triggers.Add(trigger);
			}
			return schedule;
		}

		private List<Trigger> CreateTriggers(BaseScheduleData profile)
		{
			List<Trigger> result = new List<Trigger>();
			var scheduleData = (BaseScheduleData)profile.Clone();
			List<WeeklyTrigger> weeklyTriggers = new List<WeeklyTrigger>();
			// Days are visited in DayOfWeek value order, Sunday to Saturday, so the weekly
			// triggers are listed in the order of the first day each window appears.
			foreach (DayOfWeek dayOfWeek in Enum.GetValues(typeof(DayOfWeek)))
			{
				foreach (var backupWindow in profile.GetBackupWindowsEnumerator(dayOfWeek))
				{
					// A profile that is not DB backup data passes null here, which selects the
					// always-enabled 15 minute repeat.
					ConfigureTrigger(
						backupWindow,
						weeklyTriggers,
						profile as DBBackupScheduleData);
				}
			}
			// Example: a 22:00 window of 2 hours on all seven days merges into one WeeklyTrigger
			// with every day set, so one DailyTrigger with DaysInterval 1 is returned instead.
			if (IsQualifiedForDailyTrigger(weeklyTriggers))
			{
				result.Add(CreateDailyTrigger(weeklyTriggers[0]));// throw away the computed trigger
				return result;
			}
			result.AddRange(weeklyTriggers.ToArray());
			return result;
		}

		private WeeklyTrigger ConfigureTrigger(BackupWindow window, List<WeeklyTrigger> weeklyTriggers, DBBackupScheduleData dbBackupScheduleData)
		{
			// Windows equal in begin time and duration share one trigger, and each day only adds a
			// day flag; any other window starts a new trigger.
			var weeklyTrigger = GetSameTrigger(window, weeklyTriggers);
			if (weeklyTrigger == null)
			{
				weeklyTrigger = new WeeklyTrigger
				{
					BeginTime = window.Begin,
					RepeatInterval =
					{
						DurationSpan = window.Duration,
						RepeatSpan = new TimeSpan(0, 15, 0)
					}
				};

				if (dbBackupScheduleData != null)
				{
					// Example: a 3 hour minimum interval in a 2 hour window disables repeating, so
					// the task runs once per window; a 30 minute minimum in that window repeats
					// every 30 minutes.
					if (dbBackupScheduleData.MinimumIntervalBetweenBackups > window.Duration)
					{
						weeklyTrigger.RepeatInterval.Enabled = false;
					}
					else
					{
						weeklyTrigger.RepeatInterval.RepeatSpan = dbBackupScheduleData.MinimumIntervalBetweenBackups;
						weeklyTrigger.RepeatInterval.Enabled = true;
					}
				}
				else
				{
					weeklyTrigger.RepeatInterval.Enabled = true;
				}
				weeklyTriggers.Add(weeklyTrigger);
			}

			weeklyTrigger.IncludeDay(window.DayOfWeek);
			return weeklyTrigger;
		}

		private WeeklyTrigger GetSameTrigger(BackupWindow window, List<WeeklyTrigger> weeklyTriggers)
		{
			return weeklyTriggers.FirstOrDefault(t => t.BeginTime == window.Begin && t.RepeatInterval.DurationSpan == window.Duration);
		}

		/// <summary>
		/// The daily trigger needs no day flags, because a DaysInterval of 1 runs it every day;
		/// only the begin time and repeat settings carry over.
		/// </summary>
		private Trigger CreateDailyTrigger(WeeklyTrigger weeklyTrigger)
		{
			DailyTrigger dailyTrigger = new DailyTrigger();
			dailyTrigger.BeginTime = weeklyTrigger.BeginTime;
			dailyTrigger.DaysInterval = 1;
			dailyTrigger.RepeatInterval = (RepeatInterval)weeklyTrigger.RepeatInterval.Clone();
			return dailyTrigger;
		}

		/// <summary>
		/// Compares the hour-by-day grids cell by cell within profile1's Hours and Days bounds and
		/// returns false at the first difference; a null argument throws.
		/// </summary>
		private bool AreEqual(BaseScheduleData profile1, BaseScheduleData profile2)
		{
			if (profile1 == null)
			{
				throw new ArgumentNullException("profile1");
			}
			if (profile2 == null)
			{
				throw new ArgumentNullException("profile2");
			}
			for (int i = 0; i < profile1.Hours; i++)
			{
				for (int j = 0; j < profile1.Days; j++)
				{
					if (profile1[i, j] != profile2[i, j])
					{
						return false;
					}
				}
			}
			return true;
		}

		/// <summary>
		/// True only when every hour of the given day is set in the profile.
		/// </summary>
		private bool IsDayCompletelyIncluded(BaseScheduleData profile, DayOfWeek day)
		{
			if (profile == null)
			{
				throw new ArgumentNullException("profile");
			}
			for (int hour = 0; hour < profile.Hours; hour++)
			{
				if (!profile[hour, day])
				{
					return false;
				}
			}
			return true;
		}

		private bool IsQualifiedForDailyTrigger(IList<WeeklyTrigger> triggers)
		{
			// Needs exactly one trigger with all seven day flags; two triggers that together cover
			// the week stay weekly.
			if (triggers.Count == 1 && triggers[0].WeekDays == (DaysOfTheWeek.Sunday | DaysOfTheWeek.Monday | DaysOfTheWeek.Tuesday | DaysOfTheWeek.Wednesday | DaysOfTheWeek.Thursday | DaysOfTheWeek.Friday | DaysOfTheWeek.Saturday))
			{
				return true;
			}
			return false;
		}
	}
}
