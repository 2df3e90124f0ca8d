/*
 * Maps remote paths to local paths and hands out disposable holds: a subtree operation handle and
 * a download transfer lock.
 */
using IBardCommon.Paths;
using System;

namespace IBardCoreStructure.HighLevelLogic.SynchronizationDatabaseWrapper
{
    public interface ISynchronizationDatabaseHandlesManager
    {
        IBardLocalPath GetLocalPath(IBardVisualRemotePath remotePath);
        ISynchronizationDatabaseSubtreeHandle AcquireSubtreeOperationLock(IBardVisualRemotePath remotePath);
        IDisposable AcquireDownloadTransferLock(IBardVisualRemotePath remotePath);
    }
}
