/*
 * A transfer task that also raises an event when it acquires a synchronization lock.
 */
using System;

namespace IBardCoreStructure.FunctionalSubsystems.TransferTasksManagement
{
    public interface IDownloadTransferTask : ITransferTask
    {
        event EventHandler<SynchronizationLockAcquiredEventArgs> SynchronizationLockAcquired;
    }
}
