/*
 * Checks the in-memory subtree locking of SynchronizationDatabaseHandlesManager. A subtree
 * operation lock conflicts with locks on the same path, on its descendants and on its ancestors.
 * Paths that only share a text prefix stay free. Walker and transfer locks report a conflict by
 * returning null instead of throwing. A subtree lock requested while a walker lock is held inside
 * it waits until that walker is released. xUnit builds a new instance per test, so each test gets
 * its own manager.
 */
using System;
using System.Threading.Tasks;
using IBardCommon.Paths;
using IBardCoreStructure.HighLevelLogic.Exceptions;
using Xunit;
using ZaldaVia.SynchronizationDatabaseWrapper;

namespace IBard.Core.Tests
{
    public class SubtreeLockTests
    {
        // The subtree locks never reach the database.
        private readonly SynchronizationDatabaseHandlesManager manager = new SynchronizationDatabaseHandlesManager(null);

        private static IBardVisualRemotePath R(string path)
        {
            return IBardVisualRemotePath.Wrap(path);
        }

        [Fact]
        public void OverlappingOperationsAreRefusedUntilReleased()
        {
            using (manager.AcquireSubtreeOperationLock(R("/a")))
            {
                Assert.Throws<SynchronizationSubtreeIsLockedException>(() => manager.AcquireSubtreeOperationLock(R("/a")));
                Assert.Throws<SynchronizationSubtreeIsLockedException>(() => manager.AcquireSubtreeOperationLock(R("/a/b")));
                Assert.Throws<SynchronizationSubtreeIsLockedException>(() => manager.AcquireSubtreeOperationLock(R("/")));
                // "/ab" starts with the text "/a" but is not below it, so the lock is granted;
                // overlap is decided by path segment, not by string prefix.
                manager.AcquireSubtreeOperationLock(R("/ab")).Dispose();
            }
            // Once the "/a" lock is disposed, a descendant of it can be locked.
            manager.AcquireSubtreeOperationLock(R("/a/b")).Dispose();
        }

        [Fact]
        public void TransfersAndWalkerAreRefusedAroundALockedSubtree()
        {
            using (manager.AcquireSubtreeOperationLock(R("/a")))
            {
                // These acquisitions return null rather than throwing, so callers must test the
                // result. The upload on "/" is refused because "/" is an ancestor of the locked
                // subtree.
                Assert.Null(manager.AcquireSynchronizationWalkerElementLock(R("/a/x")));
                Assert.Null(manager.AcquireDownloadTransferLock(R("/a")));
                Assert.Null(manager.AcquireUploadTransferLock(R("/")));
                // "/c/x" lies outside "/a", so a real handle comes back and is released at the end
                // of the block.
                using (IDisposable outside = manager.AcquireDownloadTransferLock(R("/c/x")))
                {
                    Assert.NotNull(outside);
                }
            }
            using (IDisposable upload = manager.AcquireUploadTransferLock(R("/a/x")))
            {
                Assert.NotNull(upload);
                // The conflict also holds the other way round: an upload held inside "/a" makes a
                // subtree lock over "/a" throw.
                Assert.Throws<SynchronizationSubtreeIsLockedException>(() => manager.AcquireSubtreeOperationLock(R("/a")));
            }
        }

        [Fact]
        public async Task SubtreeLockWaitsForTheWalkerInside()
        {
            IDisposable walker = manager.AcquireSynchronizationWalkerElementLock(R("/a/x"));
            Assert.NotNull(walker);
            // Runs on a pool thread because this acquisition blocks, rather than throwing, while
            // the walker holds "/a/x".
            Task<IDisposable> locking = Task.Run(() => (IDisposable)manager.AcquireSubtreeOperationLock(R("/a")));
            // After 300 ms WhenAny must return the delay, which shows the subtree lock is still
            // waiting.
            Assert.NotSame(locking, await Task.WhenAny(locking, Task.Delay(300)));
            walker.Dispose();
            // Releasing the walker must let the waiting acquisition finish within 5 s; the lock it
            // returns is then disposed.
            Assert.Same(locking, await Task.WhenAny(locking, Task.Delay(5000)));
            (await locking).Dispose();
        }
    }
}
