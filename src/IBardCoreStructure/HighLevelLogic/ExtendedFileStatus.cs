/*
 * Immutable struct pairing a file's synchronization status with a modified flag. The interface
 * exposes only the status, so reading Modified needs the concrete type.
 */
using System;

namespace IBardCoreStructure.HighLevelLogic
{
    public struct ExtendedFileStatus : IExtendedFileStatus
    {
        public ExtendedFileStatus(FileSynchronizationStatus status, bool modified)
        {
            SynchronizationStatus = status;
            Modified = modified;
        }

        public FileSynchronizationStatus SynchronizationStatus { get; private set; }
        public bool Modified { get; private set; }
    }
}
