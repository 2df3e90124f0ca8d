/*
 * Scheduler facade handed to crash recovery through IBardRecoveryConfiguration. It persists
 * schedules, fetches them by id and assigns one to a synchronization root or a database backup
 * task, each assignment taking an extra createCR flag.
 */
using IBardCoreStructure.FunctionalSubsystems.DatabaseBackup;
using IBardCoreStructure.FunctionalSubsystems.LocalDBManagement;
using System;

namespace IBardCoreStructure.TaskScheduler
{
    public interface IScheduler
    {
        void Persist(Schedule schedule);
        void PersistWithoutRecoveryInfo(Schedule schedule);
        Schedule GetSchedule(long scheduleId);
        void SetScheduleForTask(ISynchronizationRoot root, long scheduleId, bool createCR);
        void SetScheduleForTask(IDatabaseBackupTask task, long scheduleId, bool createCR);
    }
}
