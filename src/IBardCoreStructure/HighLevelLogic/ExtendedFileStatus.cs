using System;

namespace IBardCoreStructure.HighLevelLogic
{
    public struct ExtendedFileStatus : IExtendedFileStatus
    {
        public ExtendedFileStatus(FileSynchronizationStatus status, bool modified) { }
        public FileSynchronizationStatus SynchronizationStatus { get; set; }
    }
}
