/*
 * Keeps the list of held path locks and grants a new lock only if no held lock blocks it. The
 * checks and the changes to the list happen under one monitor, so two conflicting locks cannot
 * both pass the check. On success the caller gets an IDisposable whose release removes and
 * disposes the lock.
 */
using System;
using System.Collections.Generic;
using IBardCore.Utils;

namespace ZaldaVia.SynchronizationDatabaseWrapper
{
    class VirtualFilesystemLocksManager
    {
        readonly List<ILockDescriptor> _pathLocks = new List<ILockDescriptor>();
        readonly object _listLockObject = new object();

        public IDisposable TryAcquireLock(ILockDescriptor newLock)
        {
            try
            {
                lock (_listLockObject)
                {
                    foreach (var existingLock in _pathLocks)
                    {
                        // Stops at the first blocker. The new lock is disposed here, so callers
                        // must not reuse it.
                        if (existingLock.InvokeBlockadeCheck(newLock))
                        {
                            newLock.Dispose();
                            return null;
                        }
                    }

                    // The keeper gets one action that adds the lock to the list, and one that
                    // removes and disposes it under the same monitor.
                    return new ResourceKeeper(
                        () => _pathLocks.Add(newLock),
                        () =>
                            {
                                lock (_listLockObject)
                                {
                                    _pathLocks.Remove(newLock);
                                    newLock.Dispose();
                                }
                            });
                }
            }
            catch
            {
                // Any exception from the checks also disposes the new lock before it is rethrown.
                newLock.Dispose();
                throw;
            }
        }
    }
}
