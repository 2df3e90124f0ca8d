/*
 * Entry point for SQL Server database backup. It reports whether the feature is enabled and
 * exposes the logged-in user context and the backup configuration. It also starts synchronization
 * now for one server database, adds tasks for a server's databases through a filter or one
 * database with NewDBBackupParams, and removes a task. Calls that may show UI take a
 * GuiProviderContext.
 */
using IBardCoreStructure.FunctionalSubsystems.DatabaseBackup.Data;
using IBardCoreStructure.FunctionalSubsystems.DatabaseBackup.Interfaces;
using IBardCoreStructure.FunctionalSubsystems.LocalDBManagement;
using IBardCoreStructure.HighLevelLogic.GUI;
using IBardCoreStructure.TaskScheduler;
using System;
using Utils;

namespace IBardCoreStructure.FunctionalSubsystems.DatabaseBackup
{
    public interface ISQLServerBackupFeature
    {
        bool Enabled { get; }
        ILoggedUserContext LoggedUserContext { get; }
        IDatabaseBackupConfiguration BackupConfiguration { get; }
        void SynchronizeNow(string server, string databaseName, DBBackupOptions options, GuiProviderContext guiCtx);
        void SynchronizeNow(string server, string databaseName, DBBackupOptions options, object unknown, GuiProviderContext guiCtx);
        void AddNewDatabasesBackups(string server, IFilter filter, GuiProviderContext guiCtx);
        void AddNewDatabaseBackupTask(string databaseName, NewDBBackupParams parameters, GuiProviderContext guiCtx);
        void RemoveDatabaseBackupTask(IDatabaseBackupTask task);
    }
}
