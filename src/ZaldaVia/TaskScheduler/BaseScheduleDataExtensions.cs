/*
 * Splits one weekday of a BaseScheduleData hour grid into backup windows, one per run of
 * consecutive set hours. The iterator copies that day's flags into an array. It then repeatedly
 * finds the first set hour, measures its run, clears every flag up to the run's end and yields a
 * BackupWindow built from those hour counts.
 */
using IBardCoreStructure.DataElements;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZaldaVia.TaskScheduler
{
	public static class BaseScheduleDataExtensions
	{
		public static IEnumerable<BackupWindow> GetBackupWindowsEnumerator(this BaseScheduleData scheduleData, DayOfWeek dayOfWeek)
		{
			// Iterator bodies run lazily, so the schedule is read on the first MoveNext, not at
			// the call.
			bool[] hourFlags = new bool[scheduleData.Hours];
			LoadHourFlags(hourFlags, scheduleData, dayOfWeek);
			while (true)
			{
				LeadingRunCounter counter = new LeadingRunCounter();
				counter.count = hourFlags.TakeWhile(flag => !flag).Count();
				// No set hour remains; with Hours zero this stops at once.
				if (counter.count == scheduleData.Hours)
				{
					yield break;
				}
				BackupWindowBuilder builder = new BackupWindowBuilder(counter.count, dayOfWeek);
				// The index test skips the cleared prefix, then the run of set flags continues it;
				// flags set at 2–4 give count 2, runEnd 5, begin 2h, duration 3h.
				int runEnd = hourFlags.TakeWhile(counter.IsInLeadingRun).Count();
				SetFlags(hourFlags, runEnd, false);
				builder.AddHours(runEnd - counter.count);
				yield return builder.Build();
			}
		}
		private static void SetFlags(bool[] boolArray, int count, bool flag)
		{
			for (int i = 0; i < count; i++)
			{
				boolArray[i] = flag;
			}
		}
		private static void LoadHourFlags(bool[] boolArray, BaseScheduleData scheduleData, DayOfWeek dayOfWeek)
		{
			for (int i = 0; i < scheduleData.Hours; i++)
			{
				boolArray[i] = scheduleData[i, dayOfWeek];
			}
		}
		private sealed class BackupWindowBuilder
		{
			private TimeSpan begin;
			private DayOfWeek dayOfWeek;
			private TimeSpan duration = TimeSpan.Zero;
			public BackupWindowBuilder(int beginHour, DayOfWeek dayOfWeek)
			{
				begin = TimeSpan.FromHours(beginHour);
				this.dayOfWeek = dayOfWeek;
			}
			public void AddHours(int hours)
			{
				duration += TimeSpan.FromHours(hours);
			}
			public BackupWindow Build()
			{
				TimeSpan timeSpan = duration;
				// A one-hour run yields Duration zero rather than one hour.
				if (timeSpan == TimeSpan.FromHours(1.0))
				{
					timeSpan = TimeSpan.Zero;
				}
				return new BackupWindow
				{
					Duration = timeSpan,
					Begin = begin,
					DayOfWeek = dayOfWeek
				};
			}
		}
		private sealed class LeadingRunCounter
		{
			public int count;
			public bool IsInLeadingRun(bool flag, int index)
			{
				return flag || index < count;
			}
		}
	}
}
