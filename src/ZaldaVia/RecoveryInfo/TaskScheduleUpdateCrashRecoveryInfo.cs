/*
 * Reapplies a stored schedule id to a backup task when crash recovery replays it after a crash, at
 * session init or on user search. Recover wraps the schedules facade in a private visitor and lets
 * the task dispatch itself to the matching Visit overload. Database backup tasks and
 * synchronization roots get the schedule set, while database server tasks are left unchanged. A
 * lost connection closes the session and other failures are logged while recovery continues.
 * Equality and hashing depend only on the task Name.
 */
using System;
using IBardCommon.Paths;
using IBardCoreStructure.CrashRecovery;
using IBardCoreStructure.FunctionalSubsystems.CachedFileSystem;
using IBardCoreStructure.FunctionalSubsystems.DatabaseBackup;
using IBardCoreStructure.FunctionalSubsystems.LocalDBManagement;
using IBardCoreStructure.HighLevelLogic.SynchronizationDatabaseWrapper;
using IBardCoreStructure.RemoteCommunication.Actions;
using IBardCoreStructure.RemoteCommunication.Exceptions;
using IBardCoreStructure.RemoteCommunication.RSync;
using IBardCoreStructure.TaskScheduler;
using IBardCrashRecovery;
using Utils;

namespace ZaldaVia.RecoveryInfo
{
    /// <summary>
    /// Action which stores in IBardServer schedule, which was specified earlier.
    /// </summary>
    [Serializable]
    [ExclusiveCrashRecovery]
    [CrashRecoveryCycle(RecoveryCycleTypes = CrashRecoveryCycleType.AfterCrash | CrashRecoveryCycleType.SessionInit | CrashRecoveryCycleType.UserSearch)]
    public class TaskScheduleUpdateCrashRecoveryInfo : IBardConfigurableRecoveryInfo
    {
        /// <summary>
        /// Passed unchanged to SetScheduleForTask for each visited task kind that takes a schedule.
        /// </summary>
        private readonly long _scheduleId;
        private readonly IBackupTask _backupTask;

        public TaskScheduleUpdateCrashRecoveryInfo(IBackupTask backupTask, long scheduleId)
        {
            _backupTask = backupTask;
            _scheduleId = scheduleId;
        }

        /// <summary>
        /// Wykonuje akcję przywracającą.
        /// </summary>
        /// <param name="crashRecoveryHandle">Handle, którym operuje się na działaniach.</param>
        /// <returns>czy należy zakończyć sesję</returns>
        public override BehaviourAfterRecovery Recover(ICrashRecoveryInfoHandle crashRecoveryHandle)
        {
            // The schedules facade serves as the IScheduler, and the visitor carries the id so
            // that Accept needs nothing else.
            var scheduler = new TaskScheduler(Configuration.SchedulesFacade, _scheduleId);
            try
            {
                // The task picks the Visit overload that matches its own kind.
                _backupTask.Accept(scheduler);
            }
            catch (ConnectionLostException)
            {
                // A lost connection closes the session, while any other exception is only logged
                // and treated like success.
                return BehaviourAfterRecovery.CLOSE_SESSION;
            }
            catch (Exception e)
            {
                Logger.WriteException(_loggedUserContext, e);
                return BehaviourAfterRecovery.CONTINUE;
            }
            return BehaviourAfterRecovery.CONTINUE;
        }

        /// <summary>
        /// Infos are equal when their tasks share a Name, regardless of schedule id, which matches
        /// the Name-based hash.
        /// </summary>
        public override bool Equals(object obj)
        {
            return EqualityHelper<TaskScheduleUpdateCrashRecoveryInfo>.Equals(this, obj, (r, l) => r._backupTask.Name == l._backupTask.Name);
        }

        public override int GetHashCode()
        {
// ReSharper disable NonReadonlyFieldInGetHashCode
            return EqualityHelper<TaskScheduleUpdateCrashRecoveryInfo>.GetHashCode(_backupTask.Name);
// ReSharper restore NonReadonlyFieldInGetHashCode
        }

        /// <summary>
        /// Visitor that forwards the stored id to the scheduler for task kinds that carry a
        /// schedule. Every overload returns true.
        /// </summary>
        private sealed class TaskScheduler : BackupTaskVisitor
        {
            private readonly IScheduler _scheduler;
            private readonly long _scheduleId;

            public TaskScheduler(IScheduler scheduler, long scheduleId)
            {
                _scheduler = scheduler;
                _scheduleId = scheduleId;
            }

            public bool Visit(IDatabaseBackupTask task)
            {
                _scheduler.SetScheduleForTask(task, _scheduleId, false);
                return true;
            }

            public bool Visit(ISynchronizationRoot task)
            {
                _scheduler.SetScheduleForTask(task, _scheduleId, false);
                return true;
            }

            /// <summary>
            /// Database server tasks get no schedule but still return true.
            /// </summary>
            public bool Visit(IDatabaseServerTask task)
            {
                return true;
            }
        }
    }
}
