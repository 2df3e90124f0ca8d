/*
 * Keeps schedules in the synchronization database and mirrors their triggers as Windows scheduled
 * tasks, whose names the naming service derives from trigger ids. Persist writes the schedule
 * under a database write lock and saves the converted tasks. It then removes, from both the
 * database and Windows, the triggers the schedule no longer has. Delete, GetNextRunTime, Migrate
 * and Cleanup find tasks only through those derived names, so trigger ids and task names must stay
 * in step. Backup task updates go through the SQL Server backup feature only when it is enabled.
 * The log dump, Cleanup and Migrate log their errors instead of throwing them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Utils;
using IBardCoreStructure;
using IBardCoreStructure.DataElements;
using IBardCoreStructure.FunctionalSubsystems.DatabaseBackup;
using IBardCoreStructure.FunctionalSubsystems.LocalDBManagement;
using IBardCoreStructure.HighLevelLogic.Exceptions;
using IBardCoreStructure.TaskScheduler;
using IBardCoreStructure.TaskScheduler.Exceptions;
using ScheduledTasks = global::TaskScheduler.ScheduledTasks;
using Task = global::TaskScheduler.Task;

namespace ZaldaVia.TaskScheduler
{
    /// <summary>
    /// Implements the local schedule store on top of the synchronization database and the Windows
    /// task scheduler.
    /// </summary>
    public class WindowsTasksPersistance : ILocalSchedulesStore
    {
        private readonly ISynchronizationDatabase _synchronizationDatabase;
        private readonly ISQLServerBackupFeature _sqlServerBackupFeature;
        /// <summary>
        /// Used only by Migrate, to build a naming service from the login that finds tasks named by
        /// that scheme.
        /// </summary>
        private readonly string _login;
        /// <summary>
        /// Passed to the triggers converter whenever a schedule's triggers are turned into Windows
        /// tasks.
        /// </summary>
        private readonly string _profileHash;
        private readonly TriggersConverter _triggersConverter;
        /// <summary>
        /// Maps a trigger id to its Windows task name and recognizes task names that belong to this
        /// program.
        /// </summary>
        private readonly ITriggerNamingService _namingService;

        public WindowsTasksPersistance(ISynchronizationDatabase synchronizationDatabase, ISQLServerBackupFeature sqlServerBackupFeature, TriggersConverter triggersConverter, ITriggerNamingService namingService, string login, string profileHash)
        {
            _sqlServerBackupFeature = sqlServerBackupFeature;
            _synchronizationDatabase = synchronizationDatabase;
            _triggersConverter = triggersConverter;
            _namingService = namingService;
            _login = login;
            _profileHash = profileHash;
        }

        #region Implementation of ISchedulesStore

        /// <summary>
        /// Validates the default-profile rule first, so a rejected schedule touches neither the
        /// database nor Windows.
        /// </summary>
        public void Persist(Schedule schedule)
        {
            CheckDefaultProfileSchedule(schedule);

            using (var lock_ = ((ILockableDatabase)_synchronizationDatabase).GetDatabaseWriteLock(true))
            {
                // The old trigger ids must be read before AddOrUpdateSchedule runs, because
                // afterwards the database holds the new trigger set and the removed triggers could
                // no longer be found.
                long[] oldTriggersIds;
                if (schedule.Id != null)
                {
                    oldTriggersIds = _synchronizationDatabase.GetTriggerIdsForSchedule((long)schedule.Id);
                }
                else
                {
                    // A schedule without an Id has not been stored yet, so it has no earlier
                    // triggers to clean up.
                    oldTriggersIds = new long[0];
                }

                _synchronizationDatabase.AddOrUpdateSchedule(schedule, lock_);

                var tasks = GetTasks(schedule);
                foreach (var task in tasks)
                {
                    try
                    {
                        task.Save();
                    }
                    catch (Exception ex)
                    {
                        // A save failure is logged with the task name and rethrown, so the lock is
                        // released and the remaining tasks are not saved; the finally still closes
                        // the failing task.
                        Logger.WriteText(_sqlServerBackupFeature.LoggedUserContext, "\tError saving task: " + task.Name);
                        Logger.WriteException(_sqlServerBackupFeature.LoggedUserContext, ex);
                        throw;
                    }
                    finally
                    {
                        task.Close();
                    }
                }

                // A trigger is obsolete when its id was stored before but matches no trigger in
                // the updated schedule. For example, old ids {1, 2, 3} and new triggers {1, 3}
                // delete trigger 2 from the database and its task from Windows.
                if (oldTriggersIds.Length > 0)
                {// Delete obsolete triggers from Windows Scheduler
                    using (var scheduler = new ScheduledTasks())
                        foreach (var triggerId in oldTriggersIds)
                        {
                            // Process deleted triggers
                            if (!schedule.Triggers.Any(t => t.Id == triggerId))
                            {
                                _synchronizationDatabase.DeleteTrigger(triggerId, lock_);
                                DeleteTrigger(triggerId, scheduler);
                            }
                        }
                }
            }
        }

        /// <summary>
        /// Only ApplyProfileTask and BackupTask schedules are checked; every other type returns at
        /// once. If a default-profile descriptor of the same type exists, the schedule must match
        /// it. Its Id, when set, must equal the descriptor's ProfileId, and its name must equal the
        /// descriptor's name. For example, with a default backup descriptor of ProfileId 5 named
        /// "Nightly", saving schedule 7 throws DefaultScheduleAlreadyExistsException. A new
        /// schedule with no Id and the name "Nightly" passes.
        /// </summary>
        private void CheckDefaultProfileSchedule(Schedule schedule)
        {
            IScheduleDescriptor defaultScheduleDescriptor = null;
            switch (schedule.Type)
            {
                case ScheduleType.ApplyProfileTask:
                case ScheduleType.BackupTask:
                    defaultScheduleDescriptor = GetSchedulesDescriptors().Where(t => t.Type == schedule.Type && t.IsDefaultProfile).FirstOrDefault();
                    break;
                default:
                    return;
            }

            if (defaultScheduleDescriptor != null)
                if ((schedule.Id.HasValue && schedule.Id.Value != defaultScheduleDescriptor.ProfileId) || schedule.Name != defaultScheduleDescriptor.Name)
                    throw new DefaultScheduleAlreadyExistsException();
        }

        /// <summary>
        /// Converts all of the schedule's triggers into Windows task objects through the converter,
        /// using the profile hash; Persist saves and closes them.
        /// </summary>
        private IList<Task> GetTasks(Schedule schedule)
        {
            using (var scheduler = new ScheduledTasks())
            {
                return _triggersConverter.ToWindowsTasks(schedule.Triggers, scheduler, _profileHash);
            }
        }

        /// <summary>
        /// The task is found by the name derived from the trigger id, so it must have been created
        /// under the same naming service.
        /// </summary>
        private void DeleteTrigger(long triggerId, ScheduledTasks scheduler)
        {
            scheduler.DeleteTask(_namingService.GetTaskName(triggerId));
        }

        /// <summary>
        /// Windows tasks are removed before the database row. A schedule that was never stored (no
        /// Id) only has its tasks removed.
        /// </summary>
        public void Delete(Schedule schedule)
        {
            DeleteTasks(schedule);
            if (schedule.Id.HasValue)
                _synchronizationDatabase.DeleteSchedule((long)schedule.Id);
        }

        /// <summary>
        /// Every trigger must have an Id here, since casting a null nullable long throws
        /// InvalidOperationException.
        /// </summary>
        private void DeleteTasks(Schedule schedule)
        {
            using (var scheduler = new ScheduledTasks())
                foreach (var trigger in schedule.Triggers)
                {
                    DeleteTrigger((long)trigger.Id, scheduler);
                }
        }

        /// <summary>
        /// Turns the database-level not-found exception into the scheduler's
        /// TriggerNotFoundException, keeping the original as its inner exception.
        /// </summary>
        public Trigger GetTrigger(long triggerId)
        {
            try
            {
                return _synchronizationDatabase.GetTriggerById(triggerId);
            }
            catch (DBTriggerNotFoundException ex)
            {
                throw new TriggerNotFoundException(ex);
            }
        }

        #endregion

        #region Implementation of ILocalSchedulesStore

        public void SetScheduleForTask(ISynchronizationRoot syncRoot, long scheduleId)
        {
            _synchronizationDatabase.SetSchedule(syncRoot, scheduleId);
        }

        /// <summary>
        /// Does nothing when the backup feature is disabled; otherwise the task's data is updated
        /// in the backup configuration.
        /// </summary>
        public void SetScheduleForTask(IDatabaseBackupTask task, long scheduleId)
        {
            if (_sqlServerBackupFeature.Enabled)
                _sqlServerBackupFeature.BackupConfiguration.UpdateTaskData(task);
        }

        /// <summary>
        /// Same rule as the database task overload, but it updates the server backup task.
        /// </summary>
        public void SetScheduleForTask(IDatabaseServerTask task, long scheduleId)
        {
            if (_sqlServerBackupFeature.Enabled)
                _sqlServerBackupFeature.BackupConfiguration.UpdateServerBackupTask(task);
        }

        public IScheduleDescriptor[] GetSchedulesDescriptors()
        {
            return _synchronizationDatabase.GetSchedulesDescriptors();
        }

        public Schedule GetSchedule(long scheduleId)
        {
            try
            {
                return _synchronizationDatabase.GetSchedule(scheduleId);
            }
            catch (DBScheduleNotFoundException ex)
            {
                throw new ScheduleNotFoundException(ex, scheduleId);
            }
        }

        /// <summary>
        /// Returns the earliest NextRunTime among the schedule's trigger tasks. Tasks that cannot
        /// be opened (null) and tasks reporting DateTime.MinValue, meaning no next run, are
        /// skipped. For example, tasks due at 10:00 and 08:00 give 08:00. When nothing qualifies,
        /// the far-future sentinel set below is returned, so callers must treat it as "no run".
        /// </summary>
        public DateTime GetNextRunTime(long scheduleId)
        {
            Task currentTask;
            DateTime minDate;
            using (var scheduler = new ScheduledTasks())
            {
                long[] triggerIds = _synchronizationDatabase.GetTriggerIdsForSchedule(scheduleId);
                minDate = new DateTime(9999, 12, 31);
                foreach (var triggerId in triggerIds)
                {
                    // Each opened task is disposed by the using before the next trigger is looked
                    // at.
                    using (currentTask = scheduler.OpenTask(_namingService.GetTaskName(triggerId)))
                        if ((currentTask != null) && (currentTask.NextRunTime != DateTime.MinValue) && (currentTask.NextRunTime < minDate))
                            minDate = currentTask.NextRunTime;
                }
                return minDate;
            }
        }

        /// <summary>
        /// Dumps every task in the Windows scheduler, not only this program's, as a diagnostic aid.
        /// A failure while reading one task is logged and the loop goes on; a failure listing the
        /// tasks is logged and ends the dump.
        /// </summary>
        public void ListWindowsTaskToLog()
        {
            using (var scheduler = new ScheduledTasks())
            {
                try
                {
                    string[] taskNames = scheduler.GetTaskNames();
                    Logger.WriteText(_sqlServerBackupFeature.LoggedUserContext, "dumping all scheduled tasks to log...");
                    foreach (string taskName in taskNames)
                    {
                        var task = scheduler.OpenTask(taskName);
                        Logger.WriteText(_sqlServerBackupFeature.LoggedUserContext, string.Format("XML dump of {0}:", taskName));
                        try
                        {
                            Logger.WriteText(_sqlServerBackupFeature.LoggedUserContext, string.Format("  AccountName: {0}", task.AccountName));
                            Logger.WriteText(_sqlServerBackupFeature.LoggedUserContext, string.Format("  ApplicationName: {0}", task.ApplicationName));
                            Logger.WriteText(_sqlServerBackupFeature.LoggedUserContext, string.Format("  Parameters: {0}", task.Parameters));
                            Logger.WriteText(_sqlServerBackupFeature.LoggedUserContext, string.Format("  Creator: {0}", task.Creator));
                            Logger.WriteText(_sqlServerBackupFeature.LoggedUserContext, string.Format("  ExitCode: {0}", task.ExitCode));
                            Logger.WriteText(_sqlServerBackupFeature.LoggedUserContext, string.Format("  MostRecentRunTime: {0}", task.MostRecentRunTime));
                            Logger.WriteText(_sqlServerBackupFeature.LoggedUserContext, string.Format("  NextRunTime: {0}", task.NextRunTime));
                            Logger.WriteText(_sqlServerBackupFeature.LoggedUserContext, string.Format("  WorkingDirectory: {0}", task.WorkingDirectory));
                        }
                        catch (Exception ex)
                        {
                            Logger.WriteText(_sqlServerBackupFeature.LoggedUserContext, string.Format(" failed to dump task ({0})", ex));
                        }
                        finally
                        {
                            // Closes the task even when reading its properties failed.
                            task.Close();
                        }
                    }
                    Logger.WriteText(_sqlServerBackupFeature.LoggedUserContext, "dump complete");
                }
                catch (Exception ex)
                {
                    Logger.WriteException(_sqlServerBackupFeature.LoggedUserContext, ex);
                }
            }
        }

        /// <summary>
        /// Deletes this program's Windows tasks whose single trigger no longer exists in the
        /// database, for example a one-time trigger already removed there. Errors are logged and
        /// not rethrown.
        /// </summary>
        public void Cleanup()
        {
            try
            {
                using (var scheduler = new ScheduledTasks())
                {
                    var myTasks = from t in scheduler.GetTaskNames()
                                  where _namingService.IsMyIBardTask(t)
                                  select t;

                    foreach (var taskName in myTasks)
                    {
                        // The wrapper owns the opened task; the actual deletion happens in its
                        // Dispose at the end of this using, after the checks below have set the
                        // mark.
                        using (ScheduledTaskWrapper taskCleaner = new ScheduledTaskWrapper(taskName, scheduler.OpenTask(taskName), _sqlServerBackupFeature.LoggedUserContext))
                        {
                            // Must be set before disposal, because Dispose deletes the marked task
                            // through this scheduler.
                            taskCleaner.SetScheduler(scheduler);

                            if (taskCleaner.HasSingleTrigger())
                            {
                                long? triggerId = taskCleaner.GetTriggerId();
                                // A task whose trigger id cannot be read is left alone; continue
                                // still leaves the using, so the task is disposed.
                                if (!triggerId.HasValue)
                                    continue;

                                if (!_synchronizationDatabase.TriggerExists(triggerId.Value))
                                {
                                    taskCleaner.SetMarkedForDeletion(true);
                                    Logger.WriteText(_sqlServerBackupFeature.LoggedUserContext, "\nDeleting satisfied one time trigger task: " + taskName);
                                }
                            }
                            else if (taskCleaner.HasMultipleTriggers())
                            {
                                // Tasks with several triggers are only logged. A task with no
                                // triggers matches neither branch and is left as is.
                                Logger.WriteText(_sqlServerBackupFeature.LoggedUserContext, "\nIgnoring task with multiple triggers: " + taskName);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.WriteException(_sqlServerBackupFeature.LoggedUserContext, ex);
            }
        }

        /// <summary>
        /// Looks for tasks named by a naming service built from the login rather than the injected
        /// one. If any exist, it deletes the login-named task for each trigger of every stored
        /// schedule. Each schedule is then reloaded and passed to Persist, so its tasks are saved
        /// again through the converter. The descriptor's ProfileId is used as the schedule id. Any
        /// error stops the migration and is only logged.
        /// </summary>
        public void Migrate()
        {
            var namingService = new TriggerNamingService(_login);
            try
            {
                using (ScheduledTasks scheduler = new ScheduledTasks())
                {
                    string[] taskNames = scheduler.GetTaskNames();

                    var myTasks = from t in taskNames
                                  where namingService.IsMyIBardTask(t)
                                  select t;

                    if (myTasks.Count() > 0)
                    {
                        var schedules = _synchronizationDatabase.GetSchedulesDescriptors();
                        foreach (var sch in schedules)
                        {
                            long[] triggerIds = _synchronizationDatabase.GetTriggerIdsForSchedule(sch.ProfileId);
                            foreach (var triggerId in triggerIds)
                            {
                                var name = namingService.GetTaskName(triggerId);
                                scheduler.DeleteTask(name);
                            }

                            var schedule = _synchronizationDatabase.GetSchedule(sch.ProfileId);
                            Persist(schedule);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.WriteException(_sqlServerBackupFeature.LoggedUserContext, ex);
            }
        }

        /// <summary>
        /// Removes only the database row; Windows tasks for the schedule's triggers are not
        /// touched, unlike Delete.
        /// </summary>
        public void DeleteById(long id)
        {
            _synchronizationDatabase.DeleteSchedule(id);
        }

        #endregion

        /// <summary>
        /// Wraps one opened Windows task during Cleanup and performs the deferred deletion when
        /// disposed.
        /// </summary>
        private sealed class ScheduledTaskWrapper : IDisposable
        {
            private ScheduledTasks _scheduler;
            private readonly ILoggedUserContext _loggedUserContext;
            private string _taskName;
            /// <summary>
            /// Set by Cleanup when the task's trigger is gone from the database; read in Dispose.
            /// </summary>
            private bool _markedForDeletion;
            private Task _task;

            public ScheduledTaskWrapper(string taskName, Task task, ILoggedUserContext loggedUserContext)
            {
                _taskName = taskName;
                _loggedUserContext = loggedUserContext;
                SetTask(task);
                SetMarkedForDeletion(false);
            }

            public ScheduledTasks GetScheduler()
            {
                return _scheduler;
            }

            public void SetScheduler(ScheduledTasks scheduler)
            {
                _scheduler = scheduler;
            }

            public string GetTaskName()
            {
                return _taskName;
            }

            public bool IsMarkedForDeletion()
            {
                return _markedForDeletion;
            }

            public void SetMarkedForDeletion(bool markedForDeletion)
            {
                _markedForDeletion = markedForDeletion;
            }

            public Task GetTask()
            {
                return _task;
            }

            private void SetTask(Task task)
            {
                _task = task;
            }

            /// <summary>
            /// A marked task is deleted by name through the scheduler given to SetScheduler. A
            /// deletion failure is logged, not thrown. The wrapped task is disposed in every case.
            /// </summary>
            public void Dispose()
            {
                if (IsMarkedForDeletion())
                {
                    try
                    {
                        GetScheduler().DeleteTask(_taskName);
                    }
                    catch (Exception ex)
                    {
                        Logger.WriteException(_loggedUserContext, ex);
                    }
                }
                GetTask().Dispose();
            }

            /// <summary>
            /// A task with zero triggers makes both this and HasMultipleTriggers return false.
            /// </summary>
            public bool HasSingleTrigger()
            {
                return GetTask().Triggers.Count == 1;
            }

            public bool HasMultipleTriggers()
            {
                return GetTask().Triggers.Count > 1;
            }

            /// <summary>
            /// Delegates to the task extension; a null result means no trigger id could be read
            /// from the task, and Cleanup skips it.
            /// </summary>
            public long? GetTriggerId()
            {
                return TaskExtenstion.GetTriggerId(GetTask());
            }
        }
    }
}
