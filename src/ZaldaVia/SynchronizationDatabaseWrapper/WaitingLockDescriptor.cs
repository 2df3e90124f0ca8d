/*
 * Lets a lock wait for synchronization walker locks that it overlaps. Subclasses call
 * MonitorBlocker during the blockade check; it counts the walker and subscribes to its Disposed
 * event. WaitForBlockers then blocks until the count drops to zero or this lock is disposed.
 * Example: two walkers are counted, giving 2; the first disposal leaves 1 and wakes nobody, and
 * the second reaches 0 and pulses the waiting threads.
 */
using System.Threading;
using IBardCommon.Paths;
using Utils;

namespace ZaldaVia.SynchronizationDatabaseWrapper
{
    abstract class WaitingLockDescriptor : LockDescriptor
    {
        /// <summary>
        /// Number of monitored walkers not yet disposed; guarded by _blockersLock.
        /// </summary>
        int _blockersCount;
        readonly object _blockersLock = new object();
        readonly ThreadSafeDisposeController _disposeController = new ThreadSafeDisposeController();

        public WaitingLockDescriptor(IBardVisualRemotePath remotePath) : base(remotePath) {}

        internal void WaitForBlockers()
        {
            lock (_blockersLock)
            {
                if (_blockersCount > 0)
                {
                    // Monitor.Wait releases _blockersLock while waiting, so the disposal handler
                    // can take it to decrement and pulse.
                    Monitor.Wait(_blockersLock);
                }
            }
        }

        protected void MonitorBlocker(SynchronizationWalkerLockDescriptor synchronizationWalkerLockDescriptor)
        {
            lock (_blockersLock)
            {
                _blockersCount++;
            }

            synchronizationWalkerLockDescriptor.Disposed += HandleSynchronizationWalkerLockDisposed;
        }

        void HandleSynchronizationWalkerLockDisposed(object sender, SynchronizationWalkerLockDescriptor.DisposedEventArgs e)
        {
            lock (_blockersLock)
            {
                (sender as SynchronizationWalkerLockDescriptor).Disposed -= HandleSynchronizationWalkerLockDisposed;
                _blockersCount--;
                if (_blockersCount == 0)
                {
                    Monitor.PulseAll(_blockersLock);
                }
            }
        }

        public override void Dispose()
        {
            if (_disposeController.CheckFirstTime())
            {
                base.Dispose();
                // Resetting to zero and pulsing releases any thread still in WaitForBlockers when
                // this lock is released before its walkers end.
                lock (_blockersLock)
                {
                    _blockersCount = 0;
                    Monitor.PulseAll(_blockersLock);
                }
            }
        }
    }
}
