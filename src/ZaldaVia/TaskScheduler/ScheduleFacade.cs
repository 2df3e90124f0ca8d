/*
 * Coordinates schedule changes between a local schedule store and a remote one, and runs the work
 * bound to a schedule when one of its triggers fires. Write operations mostly follow one order:
 * register a crash-recovery record, apply the change locally, apply it remotely, remove the
 * record, then raise ScheduleChanged. If a step throws, the record is left registered and the
 * event is not raised. RunTrigger maps the trigger to its schedule, then synchronizes every root
 * on that schedule, backs up matching databases and auto-adds new databases for matching server
 * tasks, logging failures per item. Read methods just forward to the local store.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IBardCoreStructure.CrashRecovery;
using IBardCoreStructure.DataElements;
using IBardCoreStructure.FunctionalSubsystems.DatabaseBackup;
using IBardCoreStructure.FunctionalSubsystems.LocalDBManagement;
using IBardCoreStructure.FunctionalSubsystems.TransferTasksManagement;
using IBardCoreStructure.HighLevelLogic.BGSynchronizationManagement;
using IBardCoreStructure.HighLevelLogic.Exceptions;
using IBardCoreStructure.HighLevelLogic.GUI;
using IBardCoreStructure.TaskScheduler;
using ZaldaVia.RecoveryInfo;
using Utils;

namespace ZaldaVia.TaskScheduler
{
    public class ScheduleFacade : MarshalByRefObject, IScheduler
    {
        private readonly ILocalSchedulesStore m_localSchedulesPersistance = null;
        private readonly IRemoteSchedulesStore m_remoteSchedulesPersistance = null;
        private readonly ICrashRecoveryManager m_crashRecovery;
        private readonly ISynchronizationDatabase m_synchDatabase;
        private readonly ISQLServerBackupFeature m_sqlFeature;
        public readonly int MaxSchedulesAmount;

        /// <summary>
        /// Taken only by PersistWithoutRecoveryInfo, so the local and remote writes of concurrent
        /// persists do not interleave.
        /// </summary>
        private readonly Object m_scheduleChangeLock = new Object();

        public ScheduleFacade(ISynchronizationDatabase synchDatabase, ILocalSchedulesStore localSchedulesPersistance,
            IRemoteSchedulesStore remoteSchedulesPersistance, ICrashRecoveryManager crashRecovery, ISQLServerBackupFeature sqlFeature, int maxSchedulesAmount)
        {
            m_localSchedulesPersistance = localSchedulesPersistance;
            m_remoteSchedulesPersistance = remoteSchedulesPersistance;
            m_crashRecovery = crashRecovery;
            m_synchDatabase = synchDatabase;
            m_sqlFeature = sqlFeature;

            MaxSchedulesAmount = maxSchedulesAmount;
        }

        /// <summary>
        /// Explicit backing delegate so OnScheduleChanged can check for subscribers and invoke it.
        /// </summary>
        private EventHandler _scheduleChanged;
        public event EventHandler ScheduleChanged {
            add { _scheduleChanged += value; }
            remove { _scheduleChanged -= value; }
        }

        public void ListWindowsTaskToLog()
        {
            m_localSchedulesPersistance.ListWindowsTaskToLog();
        }
        public void Persist(Schedule schedule)
        {
            // The record is registered before any write and removed only after both stores
            // succeed; if persisting throws, it stays registered.
            var cri = m_crashRecovery.Register(new SchedulePersistCrashRecoveryInfo(schedule));

            // Unlike Delete, persisting a schedule does not raise ScheduleChanged.
            PersistWithoutRecoveryInfo(schedule);

            cri.Remove();
        }

        public void PersistWithoutRecoveryInfo(Schedule schedule)
        {
            lock (m_scheduleChangeLock)
            {
                // Local is written before remote; if the remote write throws, the local change has
                // already been made.
                m_localSchedulesPersistance.Persist(schedule);
                m_remoteSchedulesPersistance.Persist(schedule);
            }
        }

        public void Delete(long id, String scheduleName)
        {
            var cri = m_crashRecovery.Register(new ScheduleDeleteCrashRecoveryInfo(id, scheduleName));

            // The local store deletes by id and the remote store by name; the remote delete
            // ignores a schedule the server no longer has.
            m_localSchedulesPersistance.DeleteById(id);
            m_localSchedulesPersistance.Cleanup();
            m_remoteSchedulesPersistance.Delete(scheduleName);

            cri.Remove();

            OnScheduleChanged();
        }

        public void Migrate()
        {
            m_localSchedulesPersistance.Migrate();
        }

        public void RunTrigger(long triggerId, ISynchronizationManager backgroundSynchronizationManager, ISQLServerBackupFeature sqlServerBackupFeature)
        {
            try
            {
                // The trigger is fetched up front because its DBBackupOptions are passed to every
                // database backup below.
                Trigger trigger = m_localSchedulesPersistance.GetTrigger(triggerId);
                long scheduleId = m_synchDatabase.GetScheduleIdByTriggerId(triggerId);

            	ICollection<ISynchronizationRoot> rootElements = m_synchDatabase.GetRootElements();
            	foreach (ISynchronizationRoot syncRoot in rootElements)
            	{
            	    // Only roots bound to the fired schedule are synchronized; each failure is
            	    // logged and skipped so the remaining roots still run.
            	    if (syncRoot.ScheduleID == scheduleId)
            	    {
                        try
            	        {
            	            backgroundSynchronizationManager.SynchronizeNow(GuiProviderContext.InteractiveGui,
            	                                                            syncRoot.LocalPath, SyncNowMode.Schedule);
            	        }
						catch (Exception e)
            	        {
            	            Logger.WriteException(m_sqlFeature.LoggedUserContext, e);
            	        }
            	    }
            	}

                if (sqlServerBackupFeature.Enabled)
                {
                    var dbTasks = sqlServerBackupFeature.BackupConfiguration.GetAllTasks();

                    foreach (IDatabaseBackupTask dbT in dbTasks)
                    {

                        // A task ScheduleId of 0 means the task inherits its server task's
                        // schedule. Example: a task with ScheduleId 0 whose server task has
                        // ScheduleId 5 is backed up when schedule 5 fires.
                        long dbScheduleId = dbT.ScheduleId == 0 ? sqlServerBackupFeature.BackupConfiguration.GetServerTask(dbT.Server).ScheduleId : dbT.ScheduleId;

                        if (dbScheduleId == scheduleId)
                        {
                            try
                            {
                                sqlServerBackupFeature.SynchronizeNow(dbT.Server, dbT.DatabaseName, trigger.DBBackupOptions, null, GuiProviderContext.InteractiveGui);
                            }
                            catch (Exception e)
                            {
                                Logger.WriteException(m_sqlFeature.LoggedUserContext, e);
                            }
                        }
                    }

                    foreach (IDatabaseServerTask dbT in sqlServerBackupFeature.BackupConfiguration.GetAllServerTasks())
                    {
                        // These calls have no per-item catch, so an exception here ends the loop
                        // and skips OnScheduleChanged unless it is one of the two types caught
                        // below.
                        if (dbT.AutoAddDBs && dbT.UpdateScheduleId == scheduleId)
                        {
                            var filter = m_synchDatabase.GetFilter(dbT);
                            sqlServerBackupFeature.AddNewDatabasesBackups(dbT.Server, filter, GuiProviderContext.InteractiveGui);
                        }
                    }
                }

                // Raised only after the whole trigger run completes.
                OnScheduleChanged();
            }
            catch (TriggerNotFoundException)
            {
                Logger.WriteText(m_sqlFeature.LoggedUserContext, Resources.UISchedulesMessages.LogTriggerNotFound);
                this.m_localSchedulesPersistance.Cleanup();
            }
            catch (DBScheduleNotFoundException)
            {
                Logger.WriteText(m_sqlFeature.LoggedUserContext, Resources.UISchedulesMessages.LogDBScheduleNotFound);
                this.m_localSchedulesPersistance.Cleanup();
            }
        }

        public long SetScheduleForTaskWithMigration(ISynchronizationRoot root, long scheduleId, bool createCR = true)
        {
            // The name is resolved first because the remote store identifies schedules by name
            // while the local store uses the id.
            string scheduleName = m_synchDatabase.GetScheduleName(scheduleId);
            ICrashRecoveryInfoHandle cri = null;
            // When createCR is false, cri stays null and is only touched under the same flag, so
            // no record is created or removed.
            if (createCR)
            {
                cri = m_crashRecovery.
                    Register(new MigrateTaskCrashRecoveryInfo(root, scheduleId));
            }
            m_localSchedulesPersistance.SetScheduleForTask(root, scheduleId);

            // Returns the root's new server id produced by the migration; unlike
            // SetScheduleForTask, no ScheduleChanged event is raised.
            long newRootId = m_remoteSchedulesPersistance.SetScheduleForTaskWithMigration(root, scheduleName);

            if (createCR)
            {
                cri.Remove();
            }
            return newRootId;
        }

        public void SetScheduleForTask(ISynchronizationRoot root, long scheduleId, bool createCR = true)
        {
            string scheduleName = m_synchDatabase.GetScheduleName(scheduleId);

            ICrashRecoveryInfoHandle cri = null;
            if (createCR)
            {
                cri = m_crashRecovery.
                    Register(new TaskScheduleUpdateCrashRecoveryInfo(root, scheduleId));
            }
            m_localSchedulesPersistance.SetScheduleForTask(root, scheduleId);
            m_remoteSchedulesPersistance.SetScheduleForTask(root, scheduleName);

            if (createCR)
            {
                cri.Remove();
            }
            OnScheduleChanged();
        }

        public void SetScheduleForTask(IDatabaseBackupTask root, long scheduleId, bool createCR = true)
        {
            // prevScheduleId keeps the requested value, where 0 means inherit from the server
            // task; it is what the local store and the recovery record get, while the resolved id
            // picks the remote schedule name. Example: a request of 0 with server task schedule 7
            // stores 0 locally, sends schedule 7's name remotely and sets root.ScheduleId to 7.
            long prevScheduleId = scheduleId;
            if (scheduleId == 0) {
                scheduleId = m_sqlFeature.BackupConfiguration.GetServerTask(root.Server).ScheduleId;
            }

            string scheduleName = m_synchDatabase.GetScheduleName(scheduleId);

            ICrashRecoveryInfoHandle cri = null;
            if (createCR)
            {
                cri = m_crashRecovery.
                    Register(new TaskScheduleUpdateCrashRecoveryInfo(root, prevScheduleId));
            }

            m_localSchedulesPersistance.SetScheduleForTask(root, prevScheduleId);

            // Changes the caller's task object before the remote update, and the change stays even
            // if that update throws.
            root.ScheduleId = scheduleId;
            m_remoteSchedulesPersistance.SetScheduleForTask(root, scheduleName);

            if (createCR)
            {
                cri.Remove();
            }

            OnScheduleChanged();
        }
        
        public void SetScheduleForTask(IDatabaseServerTask root, long scheduleId, bool createCR = true)
        {
            // The server task itself is updated locally with no recovery record; only its
            // inheriting database tasks get records below.
            m_localSchedulesPersistance.SetScheduleForTask(root, scheduleId);
            string scheduleName = m_synchDatabase.GetScheduleName(scheduleId);

            var cris = new Dictionary<string, ICrashRecoveryInfoHandle>();
            // Only database tasks with ScheduleId 0, those inheriting the server task's schedule,
            // are pushed remotely. The query is lazy, so each foreach below runs
            // GetAllTasksFromServer again.
            var allDbTasks = m_sqlFeature.BackupConfiguration.GetAllTasksFromServer(root.Server).Where(t => t.ScheduleId == 0);

            if (createCR)
            {
                foreach (var task in allDbTasks)
                {
                    // Records are keyed by database name; Add throws if two inheriting tasks share
                    // a name.
                    cris.Add(task.DatabaseName, m_crashRecovery.
                    Register(new TaskScheduleUpdateCrashRecoveryInfo(task, 0)));
                }
            }


            foreach (var task in allDbTasks)
            {
                m_remoteSchedulesPersistance.SetScheduleForTask(task, scheduleName);
                if (createCR)
                {
                    // Each record is removed right after its task's remote update, so a failure
                    // leaves records only for tasks not yet updated.
                    cris[task.DatabaseName].Remove();
                    cris.Remove(task.DatabaseName);
                }
            }

            OnScheduleChanged();
        }

        public IScheduleDescriptor GetDefaultSchedule(ScheduleType sType) {
            if (sType == ScheduleType.Undefined) throw new ArgumentException(Resources.CannotReadTriggerForUndefinedScheduleType);
            var schedules = GetSchedulesDescriptors();
            // First throws InvalidOperationException if no descriptor has the requested type.
            return schedules.First(s => s.Type == sType);
        }

        public DateTime GetScheduleNextRuntime(long scheduleId)
        {
            return m_localSchedulesPersistance.GetNextRunTime(scheduleId);
        }

        public IScheduleDescriptor[] GetSchedulesDescriptors()
        {
            return m_localSchedulesPersistance.GetSchedulesDescriptors();
        }

        public Schedule GetSchedule(long scheduleId)
        {
            return m_localSchedulesPersistance.GetSchedule(scheduleId);
        }

        private void OnScheduleChanged()
        {
            // Subscribers receive this facade as sender and null as the event args.
            if (_scheduleChanged!=null)
                _scheduleChanged(this, null);
        }
    }
}
