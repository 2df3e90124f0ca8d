using IBardCommon.Paths;
using System;

namespace IBardCoreStructure.FunctionalSubsystems.LocalDBManagement
{
    /// <summary>
    /// A snapshot of an element kept in the synchronization database: a file or folder under a root.
    /// ModificationDate is the local modification date the element had when it was last transferred.
    /// </summary>
    public class SynchronizedElement : ISynchronizedElement, IRemoteElement
    {
        public SynchronizedElement(IBardLocalPath localPath, IBardVisualRemotePath remotePath, SynchronizationStatus status, DateTime modificationDate, LastTransferStatus lastTransferStatus)
        {
            LocalPath = localPath;
            RemotePath = remotePath;
            Status = status;
            ModificationDate = modificationDate;
            LastTransferStatus = lastTransferStatus;
        }

        public IBardLocalPath LocalPath { get; private set; }
        public IBardVisualRemotePath RemotePath { get; private set; }
        public SynchronizationStatus Status { get; private set; }
        public DateTime ModificationDate { get; private set; }
        public LastTransferStatus LastTransferStatus { get; private set; }
    }
}
