/*
 * Folder form of SynchronizedElement that adds only its type. SynchronizationDatabase builds it
 * for folder records, so callers can tell folders apart by checking for ISynchronizedFolder.
 */
using IBardCommon.Paths;
using System;

namespace IBardCoreStructure.FunctionalSubsystems.LocalDBManagement.DataElements
{
    public class SynchronizedFolder : SynchronizedElement, ISynchronizedFolder
    {
        public SynchronizedFolder(IBardLocalPath localPath, IBardVisualRemotePath remotePath, SynchronizationStatus status, DateTime modificationDate, LastTransferStatus lastTransferStatus)
            : base(localPath, remotePath, status, modificationDate, lastTransferStatus)
        {
        }
    }
}
