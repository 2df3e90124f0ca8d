/*
 * Store of database backup configuration. It holds per-database tasks that can be listed, looked
 * up by server and database name, added together with an ICredentialsStore, updated and removed.
 * It also holds one server task per server name and the DBBackupScheduleData schedules, which can
 * be listed and removed.
 */
using IBard.SQLServerDatabaseBackup.BackupConfiguration;
using IBardCoreStructure.FunctionalSubsystems.CredentialsStore;
using System;
using System.Collections.Generic;

namespace IBardCoreStructure.FunctionalSubsystems.DatabaseBackup.Interfaces
{
    public interface IDatabaseBackupConfiguration
    {
        ICollection<IDatabaseBackupTask> GetAllTasks();
        IEnumerable<IDatabaseBackupTask> GetAllTasksFromServer(string server);
        IDatabaseBackupTask GetTaskFromServer(string server, string databaseName);
        void AddNewTask(IDatabaseBackupTask task, ICredentialsStore credentialsStore);
        void UpdateTaskData(IDatabaseBackupTask task);
        void RemoveTask(IDatabaseBackupTask task);
        ICollection<IDatabaseServerTask> GetAllServerTasks();
        IDatabaseServerTask GetServerTask(string server);
        void UpdateServerBackupTask(IDatabaseServerTask serverTask);
        ICollection<DBBackupScheduleData> GetAllSchedules();
        void RemoveSchedule(DBBackupScheduleData scheduleData);
    }
}
