/*
 * Two-state status: Synchronized (0, the default value) or OutOfSynchronization (1).
 */
using System;

namespace IBardCoreStructure
{
    public enum SynchronizationStatus
    {
        Synchronized,
        OutOfSynchronization,
    }
}
