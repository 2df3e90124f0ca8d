/*
 * Turns IBard triggers into Windows scheduled tasks and maps tasks back to triggers.
 * ToWindowsTasks hands the triggers to WindowsTaskBuilder. For each trigger, the builder creates
 * or reopens a task named by the naming service and sets the executable, parameters, idle wait and
 * one converted Windows trigger. It then records the task's next run time on the trigger.
 * WindowsTriggerVisitor builds the matching Windows trigger with its repeat settings through
 * Accept. The reverse direction reads each task's Tag as the trigger.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IBardCoreStructure.TaskScheduler;
using iBardWpfClient.Helpers;
using Utils;
using Utils.Helpers;
using Trigger = IBardCoreStructure.TaskScheduler.Trigger;
using StandartTask = TaskScheduler.Task;
using WindowsTrigger = TaskScheduler.Trigger;

namespace ZaldaVia.TaskScheduler
{
	public partial class TriggersConverter
	{
		private readonly ITriggerNamingService namingService;
		public TriggersConverter(ITriggerNamingService namingService)
		{
			this.namingService = namingService;
		}

		#region Private fields

		/// <summary>
		/// Computed once per process: empty when running as the system account, otherwise the
		/// current principal's name, and passed to SetAccountInformation for every task.
		/// </summary>
		private static readonly string user = WindowsPrincipalHelper.IsSystem 
																					? string.Empty 
																					: WindowsPrincipalHelper.Name;

		#endregion
		
		#region TriggersConverter members
		/// <summary>
		/// Converts to windows tasks.
		/// </summary>
		/// <param name="triggers">The triggers.</param>
		/// <returns></returns>
		public IList<StandartTask> ToWindowsTasks(
			IEnumerable<Trigger> triggers,
			global::TaskScheduler.ScheduledTasks scheduledTasks, string login)
		{
			var converter = new WindowsTaskBuilder(triggers, namingService, login);
			converter.CreateTasks(scheduledTasks);
			return converter.GetTasks();
		}

		public Trigger ToIBardTrigger(StandartTask task)
		{
			// A null Tag yields null, and a Tag of another type throws InvalidCastException.
			return (Trigger)task.Tag;
		}

		/// <summary>
		/// Convert to Ibard Triggers
		/// </summary>
		/// <param name="tasks">Tasks</param>
		/// <returns>list of IBard Triggers</returns>
		public IList<Trigger> ToIBardTriggers(IEnumerable<StandartTask> tasks)
		{
				return tasks.Select(t => (Trigger)t.Tag).ToList();
		}
		#endregion

		private sealed partial class WindowsTaskBuilder
		{
			private readonly IEnumerable<Trigger> triggers;
			private readonly ITriggerNamingService namingService;
			private readonly string login;

			public WindowsTaskBuilder(IEnumerable<Trigger> triggers, ITriggerNamingService namingService, string login)
			{
				this.triggers = triggers;
				this.namingService = namingService;
				this.login = login;
			}

			/// <summary>
			/// Holds only the tasks whose setup finished without an exception; GetTasks returns
			/// this same list.
			/// </summary>
			private readonly IList<StandartTask> tasks = new List<StandartTask>();

			public IList<StandartTask> GetTasks()
      {
        return this.tasks;
      }
		  
			#region Private methods
			
			public void CreateTasks(global::TaskScheduler.ScheduledTasks scheduledTasks)
			{
				foreach (Trigger trigger in triggers)
				{
					try
					{
						StandartTask task;
						try
						{
							// A trigger with a null Id throws here, and the outer catch logs it
							// and skips that trigger.
							task = scheduledTasks.CreateTask(namingService.GetTaskName(trigger.Id.Value));
						}
						catch (ArgumentException)
						{
							// An ArgumentException from CreateTask is taken to mean the task
							// already exists; it is reopened, and its old triggers are cleared, so
							// it ends up with only the new trigger.
							task = scheduledTasks.OpenTask(namingService.GetTaskName(trigger.Id.Value));
							task.Triggers.Clear();
						}
						task.ApplicationName = AssemblyHelper.GetAbsolutePath(@"Application\ITaskRun\IBard.Core.exe");
						task.Flags |= global::TaskScheduler.TaskFlags.RunOnlyIfLoggedOn;
						ConfigureTask(task, trigger);
						ConfigureCondition(trigger, task);
						task.Triggers.Add(ConvertTrigger(trigger));
						
						task.SetAccountInformation(user, null);
						// NextRunTime is read after the trigger is added, so it reflects the new
						// schedule.
						trigger.FirstRunTime = task.NextRunTime;
						task.Hidden = true;
						this.tasks.Add(task);
					}
					catch (Exception e)
					{
						Logger.WriteException(e);
					}
				}
			}

			private void ConfigureCondition(Trigger trigger, StandartTask task)
			{
				var idleTrigger = trigger as OnIdleTrigger;
				if (idleTrigger != null)
				{
					task.IdleWaitMinutes = (short) idleTrigger.IdleTime;
				}
			}

			private void ConfigureTask(StandartTask task, Trigger trigger)
			{
				// Example: login "admin" and Id 42 give "-task Run_IBard_DB_Backup -id admin -t
				// 42", whose trailing "-t 42" GetTriggerId parses back.
				task.Parameters = string.Format("-task Run_IBard_DB_Backup -id {0} -t {1}", login, trigger.Id);
			}

			private WindowsTrigger ConvertTrigger(Trigger trigger)
			{
				// Each trigger gets a fresh visitor, so the result is whatever the Visit overload
				// chosen by Accept produced, or null if none ran.
				var converter = new WindowsTriggerVisitor();
				trigger.Accept(converter);

				return converter.GetResult();
			}

			#endregion
			
			#region Nested  objects
			private sealed partial class WindowsTriggerVisitor : ITriggerVisitor
			{
				private WindowsTrigger windowsTrigger;

				public WindowsTrigger GetResult()
				{
					return windowsTrigger;
				}

				public void Visit(DailyTrigger trigger)
				{
					var beginTime = trigger.BeginTime;
					windowsTrigger = new global::TaskScheduler.DailyTrigger(
						(short)beginTime.Hours,
						(short)beginTime.Minutes,
						trigger.DaysInterval);
					ConfigureRepeat(trigger);
				}

				public void Visit(WeeklyTrigger trigger)
				{
					var beginTime = trigger.BeginTime;
					windowsTrigger = new global::TaskScheduler.WeeklyTrigger(
						(short)beginTime.Hours,
						(short)beginTime.Minutes,
						(global::TaskScheduler.DaysOfTheWeek)(short)trigger.WeekDays,
						trigger.WeeksInterval);
					ConfigureRepeat(trigger);
				}

				public void Visit(OnIdleTrigger trigger)
				{
					windowsTrigger = new global::TaskScheduler.OnIdleTrigger();
					ConfigureRepeat(trigger);
				}

				public void Visit(MonthlyTrigger trigger)
				{
					// All twelve months are set, so the task runs on the selected days of every
					// month.
					global::TaskScheduler.MonthsOfTheYear months =
						global::TaskScheduler.MonthsOfTheYear.January | global::TaskScheduler.MonthsOfTheYear.February |
						global::TaskScheduler.MonthsOfTheYear.March | global::TaskScheduler.MonthsOfTheYear.April |
						global::TaskScheduler.MonthsOfTheYear.May | global::TaskScheduler.MonthsOfTheYear.June |
						global::TaskScheduler.MonthsOfTheYear.July | global::TaskScheduler.MonthsOfTheYear.August |
						global::TaskScheduler.MonthsOfTheYear.September | global::TaskScheduler.MonthsOfTheYear.October |
						global::TaskScheduler.MonthsOfTheYear.November | global::TaskScheduler.MonthsOfTheYear.December;
					var beginTime = trigger.BeginTime;
					windowsTrigger = new global::TaskScheduler.MonthlyTrigger(
						(short)beginTime.Hours,
						(short)beginTime.Minutes,
						ToDayNumbers(trigger.DaysOfMonth),
						months);
					ConfigureRepeat(trigger);
				}


			  /// <summary>
			  /// Index i maps to day i + 1; for example, [true, false, true] gives [1, 3].
			  /// </summary>
			  public int[] ToDayNumbers(bool[] days)
				{
					var daysToReturn = new List<int>();
			  
					for(int i = 0; i<days.Length;i++)
					{
						if (days[i])
						{
							daysToReturn.Add(i+1);
						}
					}
					return daysToReturn.ToArray();
				}

				private void ConfigureRepeat(Trigger trigger)
				{
					RepeatInterval repeat = trigger.RepeatInterval;
					if (repeat.Enabled)
					{
						TimeSpan duration = repeat.DurationSpan;
						windowsTrigger.DurationMinutes = (int)duration.TotalMinutes;
						TimeSpan interval = repeat.RepeatSpan;
						// Example: a 2 hour duration with a 30 minute repeat gives DurationMinutes
						// 120 and IntervalMinutes 30. A 3 hour repeat is clamped to 120, and a
						// negative one to 0. A disabled repeat leaves both values untouched.
						windowsTrigger.IntervalMinutes = Math.Max(Math.Min((int)interval.TotalMinutes, windowsTrigger.DurationMinutes), 0);
					}
				}
			}
			#endregion
		}
	}
}
