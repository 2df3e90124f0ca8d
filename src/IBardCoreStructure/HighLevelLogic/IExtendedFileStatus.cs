/*
 * Exposes a file's synchronization status; ExtendedFileStatus implements it.
 */
using System;

namespace IBardCoreStructure.HighLevelLogic
{
    public interface IExtendedFileStatus
    {
        FileSynchronizationStatus SynchronizationStatus { get; }
    }
}
