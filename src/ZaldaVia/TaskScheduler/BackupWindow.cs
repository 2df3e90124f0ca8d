/*
 * Holds one weekday's time window as a start offset and a length, both TimeSpan values.
 */
using System;

namespace ZaldaVia.TaskScheduler
{
	public class BackupWindow
	{
		private TimeSpan duration;
		private TimeSpan begin;
		private DayOfWeek dayOfWeek;
		public TimeSpan Duration
		{
			get
			{
				return duration;
			}
			set
			{
				duration = value;
			}
		}
		/// <summary>
		/// Filled from an hour index, so it is a whole number of hours.
		/// </summary>
		public TimeSpan Begin
		{
			get
			{
				return begin;
			}
			set
			{
				begin = value;
			}
		}
		public DayOfWeek DayOfWeek
		{
			get
			{
				return dayOfWeek;
			}
			set
			{
				dayOfWeek = value;
			}
		}
	}
}
