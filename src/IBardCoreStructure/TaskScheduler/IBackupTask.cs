/*
 * A named backup task that dispatches itself to a BackupTaskVisitor.
 */
using System;

namespace IBardCoreStructure.TaskScheduler
{
    public interface IBackupTask
    {
        string Name { get; }
        void Accept(BackupTaskVisitor visitor);
    }
}
