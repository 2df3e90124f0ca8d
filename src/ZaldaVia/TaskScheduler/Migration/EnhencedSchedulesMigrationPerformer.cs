/*
 * Migrates legacy schedule and task data into the schedule facade and the credentials store, and
 * checks database backup schedules for repeat intervals shorter than two hours. Perform first
 * turns each file-backup schedule into a persisted schedule and re-links its root elements, then
 * calls the facade's own Migrate. Only when both the old and new database backup configurations
 * are supplied does it move SQL logins into the credentials store, move tasks and schedules out of
 * the old configuration, and run the SQL Server backup migration. ValidateDBSchedule may replace
 * the database schedule with a default and posts a warning for inefficient schedules; both public
 * entry points log exceptions instead of rethrowing them.
 */
namespace ZaldaVia.TaskScheduler.Migration
{
	using System;
	using System.Collections.Generic;
	using System.Linq;

	using IBardCoreStructure.DataElements;
	using IBardCoreStructure.FunctionalSubsystems.DatabaseBackup;
	using IBardCoreStructure.FunctionalSubsystems.DatabaseBackup.Interfaces;
	using IBardCoreStructure.FunctionalSubsystems.LocalDBManagement;

	using IBardCoreStructure.RemoteCommunication;
	using IBardCoreStructure.TaskScheduler;
	using IBardCoreStructure.TaskScheduler.Exceptions;

	using global::Utils;
	using Language;
	
	using IBardCoreStructure.FunctionalSubsystems.CredentialsStore;
	using IBardCoreStructure.Configuration;

	using IBardCoreStructure.HighLevelLogic.GUI;

	using IBard.SQLServerDatabaseBackup;
	using IBard.SQLServerDatabaseBackup.BackupConfiguration;

	using IBardRemoteActions;
	using IBardCoreStructure.RemoteCommunication.Exceptions;
	using IBardCoreStructure.RemoteCommunication.Exceptions.CriticalExceptions;

	public class EnhencedSchedulesMigrationPerformer
	{
		/// <summary>
		/// The _files backup database.
		/// </summary>
		private ISynchronizationDatabase _FilesBackupDatabase;

		/// <summary>
		/// The _databases backup database.
		/// </summary>
		private IDatabaseBackupConfiguration _DatabasesBackupDatabase;

	    /// <summary>
	    /// Source configuration for the database-task migration; when it or the new configuration
	    /// is null, Perform skips every database step.
	    /// </summary>
	    private IDatabaseBackupConfiguration _DatabasesBackupDatabaseOld;

		/// <summary>
		/// The _gui dispatcher.
		/// </summary>
		private IGuiDispatcher _GuiDispatcher;
		
		/// <summary>
		/// The _webservices.
		/// </summary>
		private IStaticDataProvider _Webservices;


		/// <summary>
		/// The sc.
		/// </summary>
		private ScheduleFacade sc;

		/// <summary>
		/// The _profile configuration.
		/// </summary>
		private ProfileConfiguration _ProfileConfiguration;


		/// <summary>
		/// The _credentials store.
		/// </summary>
		private ICredentialsStore _CredentialsStore;

		/// <summary>
		/// The logged user context.
		/// </summary>
		private ILoggedUserContext loggedUserContext;

		/// <summary>
		/// Initializes a new instance of the <see cref="EnhencedSchedulesMigrationPerformer"/> class.
		/// </summary>
		/// <param name="filesBackupDatabase">
		/// The files backup database.
		/// </param>
		/// <param name="databasesBackupDatabase">
		/// The databases backup database.
		/// </param>
		/// <param name="scheduleFacade">
		/// The schedule facade.
		/// </param>
		/// <param name="guiProvider">
		/// The gui provider.
		/// </param>
		public EnhencedSchedulesMigrationPerformer(
			ISynchronizationDatabase			filesBackupDatabase,
			IDatabaseBackupConfiguration		databasesBackupDatabase,
            IDatabaseBackupConfiguration        databasesBackupDatabaseOld,
			ScheduleFacade				scheduleFacade,
			IGuiDispatcher				guiProvider,
			IStaticDataProvider		webservices,
			ProfileConfiguration		profileConfiguration,
			ICredentialsStore			credentialsStore,
			ILoggedUserContext			loggedUserContext)
		{
			// Only these two dependencies are checked; Perform tests the two database
			// configurations itself before using them.
			if(filesBackupDatabase == null)
			{
				throw new ArgumentException(Resource.FilesBackupDatabaseIsNull);
			}


			if (scheduleFacade == null)
			{
				throw new ArgumentException(Resource.ScheduleDatabaseManagerIsNull);
			}

			_GuiDispatcher			= guiProvider;
			_FilesBackupDatabase	= filesBackupDatabase;
			_DatabasesBackupDatabase = databasesBackupDatabase;
            _DatabasesBackupDatabaseOld = databasesBackupDatabaseOld;
			sc = scheduleFacade;
			_Webservices = webservices;
			_ProfileConfiguration = profileConfiguration;
			_CredentialsStore = credentialsStore;
			this.loggedUserContext = loggedUserContext;
		}

		/// <summary>
		/// Validates the DB schedule.
		/// </summary>
		public void ValidateDBSchedule()
		{
			try
			{
				// Read before the flag is cleared further down, so the warning's windowed mode
				// reflects the setting as it was on entry.
				bool isWindowed = _ProfileConfiguration.CheckDBScheduleFrequency;
				// First throws when no schedule has the Database type; the outer catch logs it and
				// nothing else in this method runs.
				IScheduleDescriptor dbScheduleDescriptor = sc.GetSchedulesDescriptors().Where(t => t.Type == IBardCoreStructure.TaskScheduler.ScheduleType.Database).First();
				if (_ProfileConfiguration.CheckDBScheduleFrequency)
				{
					IBardCoreStructure.TaskScheduler.Schedule dbSchedule = sc.GetSchedule(dbScheduleDescriptor.ProfileId);
					bool hasTriggerWithFreqLessThan2Hours = false;
					foreach (Trigger tr in dbSchedule.Triggers)
					{
						if (tr.RepeatInterval.Enabled)
						{
							// A 90-minute repeat gives TotalHours 1.5, which counts as too
							// frequent; exactly 2 hours does not.
							if (tr.RepeatInterval.RepeatSpan.TotalHours < 2)
							{
								hasTriggerWithFreqLessThan2Hours = true;
								break;
							}
						}
					}
					// The schedule is replaced only when no task, server task or root element uses
					// it, and the profile id and name are kept so existing references still
					// resolve.
					if (hasTriggerWithFreqLessThan2Hours && this.GetScheduleTasksCount(dbScheduleDescriptor.ProfileId) == 0)
					{
						dbSchedule = IBardCoreStructure.TaskScheduler.Schedule.GetDefaultDBSchedule();
						dbSchedule.ProfileId = dbScheduleDescriptor.ProfileId;
						dbSchedule.Name = dbScheduleDescriptor.Name;
						this.sc.Persist(dbSchedule);					
					}
					// Cleared whether or not a replacement happened, so the frequency check runs
					// once per profile setting.
					_ProfileConfiguration.CheckDBScheduleFrequency = false;
				}

				if (isConfiguredScheduleInefficient(dbScheduleDescriptor.ProfileId))
				{
					string url = _Webservices.GetUrlsByLang().DBScheduleNotEfficientURL;
					// The web service URL wins when present; the message receives the full URL and
					// the part before the first '#', e.g. "page#part" gives "page".
					url = (url == null) ? Resource.URL_DBScheduleNotEfficient : url;
					CollectedError _Error = new CollectedError(String.Format(Resource.DBScheduleNotEfficient, url, url.Split(new char[] { '#' })[0]));
					_Error.MessageType_ = MessageType.Warning;
					_Error.IsWindowed = isWindowed;
					_GuiDispatcher.GetGui(GuiProviderContext.InteractiveGui).PostUserMessage(_Error);
				}
			}
			catch (Exception ex)
			{
				Logger.WriteException(loggedUserContext, ex);
			}
		}

		/// <summary>
		/// Returns false as soon as an enabled repeat interval is under two hours; returns true
		/// otherwise, including when the schedule is missing, which is logged. Other exceptions
		/// propagate to the caller.
		/// </summary>
		private bool scheduleHasNoTriggerWithFreqLessThan2Hours(long profileId)
		{
			IBardCoreStructure.TaskScheduler.Schedule selectedSchedule;
			try
			{
				selectedSchedule = sc.GetSchedule(profileId);

				foreach (Trigger tr in selectedSchedule.Triggers)
				{
					{
						if (tr.RepeatInterval.Enabled)
						{
							if (tr.RepeatInterval.RepeatSpan.TotalHours < 2)
							{
								return false;
							}
						}
					}
				}

				return true;
			}
			catch (ScheduleNotFoundException ex)
			{
				Logger.WriteException(loggedUserContext, ex);
			}

			return true;
		}

		/// <summary>
		/// Gathers the given profile id, every nonzero task schedule id and every server task
		/// schedule id without duplicates, then reports true at the first schedule that repeats
		/// more often than every two hours.
		/// </summary>
		private bool isConfiguredScheduleInefficient(long scheduleProfileId)
		{
			List<long> schedules = new List<long>();

			schedules.Add(scheduleProfileId);

			foreach (IDatabaseBackupTask task in _DatabasesBackupDatabase.GetAllTasks())
			{
				if (task.ScheduleId != 0 && !schedules.Contains(task.ScheduleId))
					schedules.Add(task.ScheduleId);
			}

			foreach (IDatabaseServerTask task in _DatabasesBackupDatabase.GetAllServerTasks())
			{
				if (!schedules.Contains(task.ScheduleId))
				{
					schedules.Add(task.ScheduleId);
				}
			}

			foreach (Int64 scheduleId in schedules)
			{
				if (!scheduleHasNoTriggerWithFreqLessThan2Hours(scheduleId))
					return true;
			}

			return false;
		}

		/// <summary>
		/// Tasks with schedule id 0 take their server task's schedule, so they are counted through
		/// the server. Example: two tasks set directly, one root element and one task inheriting
		/// from its server give 2 + 1 + 1 = 4.
		/// </summary>
		public int GetScheduleTasksCount(long scheduleId)
		{
			int result = 0;

			foreach (IDatabaseBackupTask task in
				_DatabasesBackupDatabase.GetAllTasks().Where(t => t.ScheduleId == 0))
			{
				if (_DatabasesBackupDatabase.GetServerTask(task.Server).ScheduleId == scheduleId)
					result++;
			}

			return _DatabasesBackupDatabase.GetAllTasks().Count(t => t.ScheduleId == scheduleId)
				+ _FilesBackupDatabase.GetRootElements().Count(t => t.ScheduleID == scheduleId) + result;
		}

		public void ValidateDefaultDBSchedule()
		{

		}

		/// <summary>
		/// The perform.
		/// </summary>
		/// <returns>
		/// The perform flag
		/// </returns>
		public bool Perform()
		{
			// True when file-backup tasks were re-linked or old database schedules were migrated,
			// telling the caller the configuration needs saving.
			bool shouldBeSaved = false;
			try
			{
				// File-backup schedules are persisted before the facade's own migration runs.
				bool tasksSchedulesShouldBeSaved = this.MigrateTaskSchedules();
				this.sc.Migrate();
				// Assigned only after the facade migration succeeds, so an exception there returns
				// false even if tasks were already re-linked.
				shouldBeSaved = tasksSchedulesShouldBeSaved;

				if (_DatabasesBackupDatabaseOld != null && _DatabasesBackupDatabase != null)
				{
					// Plaintext logins in the new configuration are moved to the store before
					// tasks from the old configuration are added.
					this.MigrateCredentialsToStore();

					this.MigrateServerTaskCrendetialsToStore();

					// OR-ed so a change found by either migration keeps the result true.
					shouldBeSaved |= this.MigrateDBTasksFromConfFile();

					new SQLServerBackupMigration(_DatabasesBackupDatabase, _ProfileConfiguration, _FilesBackupDatabase).Migrate();
				}
			}
			catch (Exception ex)
			{
				Logger.WriteException(loggedUserContext, ex);
			}

			return shouldBeSaved;
		}

		/// <summary>
		/// The migrate db tasks from conf file.
		/// </summary>
		/// <returns>
		/// The migrate db tasks from conf file flag.
		/// </returns>
		private bool MigrateDBTasksFromConfFile()
		{
			bool shouldBeSaved = false;
			// Each old task is copied on its own; a failing copy is logged and the remaining tasks
			// still go through.
			ICollection<IDatabaseBackupTask> tasksToBeRemoved = _DatabasesBackupDatabaseOld.GetAllTasks();
			foreach (IDatabaseBackupTask task in tasksToBeRemoved)
			{
				try
				{
					_DatabasesBackupDatabase.AddNewTask(task, _CredentialsStore);
				}
				catch (Exception ex)
				{
					Logger.WriteException(loggedUserContext, ex);
				}
			}

			foreach (DBBackupScheduleData scheduleData in _DatabasesBackupDatabaseOld.GetAllSchedules())	
			{
				DBBackupScheduleData scheduleDataLocal = scheduleData;

				// Any schedule found in the old configuration marks the data for saving, even one
				// with no tasks.
				shouldBeSaved					= true;
				IBardCoreStructure.TaskScheduler.Schedule schedule	= SchedulesMigration.Migrate(scheduleDataLocal);

				try
				{
					// A failed remote persist is ignored and the migration carries on with this
					// schedule.
					sc.Persist(schedule);
				}
				catch (RemotePersistException)
				{
				}

				// Re-read on every schedule because earlier iterations remove tasks from the old
				// configuration.
				ICollection<IDatabaseBackupTask> assosiated = _DatabasesBackupDatabaseOld.GetAllTasks();
				Func<IDatabaseBackupTask, bool> predicate = t => t.ScheduleId == scheduleDataLocal.ProfileId;

				foreach (IDatabaseBackupTask task in assosiated.Where(predicate))
				{
					// The copy in the new configuration is found by server and database name,
					// pointed at the new schedule, and only then is the old task removed.
					IDatabaseBackupTask taskFromServer	= _DatabasesBackupDatabase.GetTaskFromServer(task.Server, task.DatabaseName);
					taskFromServer.ScheduleId					= schedule.Id.Value;
					_DatabasesBackupDatabase.UpdateTaskData(taskFromServer);
					_DatabasesBackupDatabaseOld.RemoveTask(task);
				}

				// The old schedule is removed after all its tasks have been moved.
				_DatabasesBackupDatabaseOld.RemoveSchedule(scheduleDataLocal);
			}


			return shouldBeSaved;
		}

		/// <summary>
		/// The migrate task schedules.
		/// </summary>
		/// <returns>
		/// The migrate task schedules flag.
		/// </returns>
		private bool MigrateTaskSchedules()
		{
			// Set only when a root element is re-linked, not merely when a schedule is converted.
			bool shouldBeSaved = false;
			foreach (BaseScheduleData scheduleData in this._FilesBackupDatabase.GetAllSchedules())
			{
				BaseScheduleData scheduleDataLocal = scheduleData;

				IBardCoreStructure.TaskScheduler.Schedule schedule = SchedulesMigration.Migrate(scheduleDataLocal);
				try
				{
					sc.Persist(schedule);
				}
				catch (RemotePersistException)
				{
				}

				ICollection<ISynchronizationRoot> tasksToBeMigrated = this._FilesBackupDatabase.GetRootElements();
				// Elements that already have a DatabaseID are left out, so they are not registered
				// with the remote side again.
				Func<ISynchronizationRoot, bool> predicate = t => t.ScheduleID == scheduleDataLocal.ProfileId && !t.DatabaseID.HasValue;

				foreach (ISynchronizationRoot task in tasksToBeMigrated.Where(predicate))
				{
					shouldBeSaved = true;
					// The local link is written before the remote call; the id the call returns is
					// then stored on the task.
					this._FilesBackupDatabase.SetSchedule(task, schedule.Id.Value);
					try
					{
						task.DatabaseID = this.sc.SetScheduleForTaskWithMigration(task, schedule.Id.Value, true);
						this._FilesBackupDatabase.UpdateTaskDatabaseID(task, task.DatabaseID, null);
					}
					catch (CriticalException)
					{
						throw;
					}
					catch (ConnectionLostException)
					{
						throw;
					}
					catch (RemoteException ex)
					{
						Logger.WriteException(loggedUserContext, ex);
					}
				}

				// The legacy schedule is dropped after its elements have been processed.
				this._FilesBackupDatabase.RemoveSchedule(scheduleDataLocal);
			}

			return shouldBeSaved;
		}

		/// <summary>
		/// The migrate credentials to store.
		/// </summary>
		private void MigrateCredentialsToStore()
		{
			ICollection<IDatabaseBackupTask> tasks	= this._DatabasesBackupDatabase.GetAllTasks();

			// Only SQL Server authentication with both a login and a password is moved; other
			// tasks stay unchanged.
			Func<IDatabaseBackupTask, bool> predicate = t => t.AuthenticationType == AuthenticationType.SqlServerAuthentication &&
			                 !string.IsNullOrEmpty(t.Login) &&
			                 !string.IsNullOrEmpty(t.Password);

			foreach (IDatabaseBackupTask task in tasks.Where(predicate))
			{
				Credentials credentials			= new OrdinaryCredentials(task.Login, task.Password);
				long credentialsId				= this._CredentialsStore.SaveCredential(credentials);
				// The plaintext login and password are cleared and replaced by the store's id
				// before the task is written back.
				task.Login						= null;
				task.Password					= null;
				task.CredentialsId				= credentialsId;
				this._DatabasesBackupDatabase.UpdateTaskData(task);
			}
		}

		/// <summary>
		/// The migrate server task crendetials to store.
		/// </summary>
		private void MigrateServerTaskCrendetialsToStore()
		{
			ICollection<IDatabaseServerTask> tasks	= this._DatabasesBackupDatabase.GetAllServerTasks();
			Func<IDatabaseServerTask, bool> predicate = t => t.AuthenticationType == AuthenticationType.SqlServerAuthentication &&
			                 !string.IsNullOrEmpty(t.Login) &&
			                 !string.IsNullOrEmpty(t.Password);

			// Same conversion as for database tasks, but saved through the server task update.
			foreach (IDatabaseServerTask task in tasks.Where(predicate))
			{
				Credentials credentials			= new OrdinaryCredentials(task.Login, task.Password);
				long credentialsId				= this._CredentialsStore.SaveCredential(credentials);
				task.Login						= null;
				task.Password					= null;
				task.CredentialsId				= credentialsId;
				this._DatabasesBackupDatabase.UpdateServerBackupTask(task);
			}
		}
	}
}
