/*
 * Disposable handle returned by ILockableDatabase; it declares nothing beyond Dispose.
 */
using System;

namespace IBardCoreStructure.FunctionalSubsystems.LocalDBManagement
{
    public interface IDatabaseLock : IDisposable
    {
    }
}
