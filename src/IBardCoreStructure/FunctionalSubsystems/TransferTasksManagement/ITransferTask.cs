/*
 * A transfer's remote and local paths, its status, and the Updated event raised as that status
 * changes.
 */
using IBardCommon.Paths;
using System;

namespace IBardCoreStructure.FunctionalSubsystems.TransferTasksManagement
{
    public interface ITransferTask
    {
        IBardVisualRemotePath RemotePath { get; }
        IBardLocalPath LocalPath { get; }
        TransferStatus Status { get; }
        event EventHandler<TransferTaskUpdatedEventArgs> Updated;
    }
}
