/*
 * Visitor over three backup task kinds. IBackupTask.Accept dispatches to the matching Visit
 * overload, and each overload returns a bool.
 */
using IBardCoreStructure.FunctionalSubsystems.DatabaseBackup;
using IBardCoreStructure.FunctionalSubsystems.LocalDBManagement;
using System;

namespace IBardCoreStructure.TaskScheduler
{
    public interface BackupTaskVisitor
    {
        bool Visit(IDatabaseBackupTask task);
        bool Visit(ISynchronizationRoot task);
        bool Visit(IDatabaseServerTask task);
    }
}
