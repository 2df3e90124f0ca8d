/*
 * Local store of schedules. It adds lookup by id, deletion, upkeep and task assignment to
 * ISchedulesStore's Persist. Schedules and triggers are addressed by long ids. SetScheduleForTask
 * has one overload for each of the three task kinds that BackupTaskVisitor distinguishes.
 */
using IBardCoreStructure.FunctionalSubsystems.DatabaseBackup;
using IBardCoreStructure.FunctionalSubsystems.LocalDBManagement;
using System;

namespace IBardCoreStructure.TaskScheduler
{
    public interface ILocalSchedulesStore : ISchedulesStore
    {
        void ListWindowsTaskToLog();
        void DeleteById(long id);
        void Cleanup();
        void Migrate();
        Trigger GetTrigger(long triggerId);
        void SetScheduleForTask(ISynchronizationRoot root, long scheduleId);
        void SetScheduleForTask(IDatabaseBackupTask task, long scheduleId);
        void SetScheduleForTask(IDatabaseServerTask task, long scheduleId);
        DateTime GetNextRunTime(long scheduleId);
        IScheduleDescriptor[] GetSchedulesDescriptors();
        Schedule GetSchedule(long scheduleId);
    }
}
