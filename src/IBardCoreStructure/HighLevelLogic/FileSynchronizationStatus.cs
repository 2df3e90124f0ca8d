/*
 * Two-state value telling whether a file is synchronized or not.
 */
using System;

namespace IBardCoreStructure.HighLevelLogic
{
    public enum FileSynchronizationStatus
    {
        NotSynchronized,
        Synchronized,
    }
}
