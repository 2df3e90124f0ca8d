/*
 * Remote store of schedules, where a schedule is addressed by its name instead of an id.
 * SetScheduleForTaskWithMigration assigns a named schedule to a root and, unlike the other
 * assignments, returns a long.
 */
using IBardCoreStructure.FunctionalSubsystems.DatabaseBackup;
using IBardCoreStructure.FunctionalSubsystems.LocalDBManagement;
using System;

namespace IBardCoreStructure.TaskScheduler
{
    public interface IRemoteSchedulesStore : ISchedulesStore
    {
        void Delete(string scheduleName);
        long SetScheduleForTaskWithMigration(ISynchronizationRoot root, string scheduleName);
        void SetScheduleForTask(ISynchronizationRoot root, string scheduleName);
        void SetScheduleForTask(IDatabaseBackupTask task, string scheduleName);
    }
}
