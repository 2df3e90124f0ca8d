/*
 * Repeats a task's move to another schedule, with migration on the server, after an interruption.
 * Only the root's local path and the target schedule id are persisted. Recover finds the root
 * again by local path and calls the concrete ScheduleFacade. It then writes the root id returned
 * by that call into the synchronization database under a write lock.
 */
using System;
using System.Linq;
using IBardCommon.Paths;
using IBardCoreStructure.CrashRecovery;
using IBardCoreStructure.FunctionalSubsystems.LocalDBManagement;
using IBardCoreStructure.RemoteCommunication.Exceptions;
using ZaldaVia.TaskScheduler;

namespace ZaldaVia.RecoveryInfo
{
    /// <summary>
    /// Guards moving a backup task to a schedule with the task's migration on the server (ScheduleFacade.SetScheduleForTaskWithMigration):
    /// the recovery does it again for the root of the same local path, if it is still a root, and records the root's new id.
    /// </summary>
    [Serializable]
    [ExclusiveCrashRecovery]
    [CrashRecoveryCycle(RecoveryCycleTypes = CrashRecoveryCycleType.CrashRecoveryOnApplicationStart | CrashRecoveryCycleType.AfterCrash | CrashRecoveryCycleType.PeriodicRecovery)]
    public class MigrateTaskCrashRecoveryInfo : IBardConfigurableRecoveryInfo
    {
        private readonly IBardLocalPath _rootLocalPath;
        private readonly long _scheduleId;

        public MigrateTaskCrashRecoveryInfo(ISynchronizationRoot root, long scheduleId)
        {
            // The root is kept by its local path rather than as an object, so that after a restart
            // it can be found again among the database's current roots.
            _rootLocalPath = root.LocalPath;
            _scheduleId = scheduleId;
        }

        public override BehaviourAfterRecovery Recover(ICrashRecoveryInfoHandle crashRecoveryHandle)
        {
            ISynchronizationDatabase database = Configuration.SynchronizationDatabase;
            ISynchronizationRoot root = database.GetRootElements().FirstOrDefault(r => r.LocalPath == _rootLocalPath);
            // A root that is no longer in the database has nothing left to migrate, so the info is
            // dropped with no server call.
            if (root == null)
            {
                return BehaviourAfterRecovery.RemoveRecoveryInfo;
            }
            try
            {
                // The cast requires Configuration.SchedulesFacade to be a ScheduleFacade; any
                // other implementation throws InvalidCastException, which this method does not
                // catch.
                long newRootId = ((ScheduleFacade)Configuration.SchedulesFacade).SetScheduleForTaskWithMigration(root, _scheduleId, false);
                // The write lock is taken only after the server call has returned and covers only
                // the id update.
                using (IDatabaseLock dbLock = database.GetDatabaseWriteLock(true))
                {
                    database.UpdateTaskDatabaseID(root, newRootId, dbLock);
                }
            }
            catch (ConnectionLostException)
            {
                return BehaviourAfterRecovery.CLOSE_SESSION;
            }
            return BehaviourAfterRecovery.RemoveRecoveryInfo;
        }

        public override string ToString()
        {
            return string.Format("Migrate the task {0} to the schedule {1}", _rootLocalPath, _scheduleId);
        }
    }
}
