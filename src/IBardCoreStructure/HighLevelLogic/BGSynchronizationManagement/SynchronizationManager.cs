using IBardCommon.Paths;
using IBardCoreStructure.FunctionalSubsystems;
using IBardCoreStructure.FunctionalSubsystems.LocalDBManagement;
using IBardCoreStructure.FunctionalSubsystems.TransferTasksManagement;
using IBardCoreStructure.HighLevelLogic.GUI;
using IBardCoreStructure.RemoteCommunication;
using IBardCoreStructure.RemoteCommunication.Actions;
using IBardCoreStructure.RemoteCommunication.RSync;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Utils;
using ZaldaVia.SynchronizationDatabaseWrapper;

namespace IBardCoreStructure.HighLevelLogic.BGSynchronizationManagement
{
    /// <summary>
    /// Background synchronization of the roots of the synchronization database; files go up and down through
    /// the transfers (upload and download tasks run at once, one after another). Requests (SynchronizeNow and the
    /// periodic rescan of the watched roots) are queued and run one at a time by a worker thread; a request for a
    /// root already waiting in the queue is not queued twice. SynchronizeNowActively runs a pass on the caller's
    /// thread. Passes never overlap. WaitForIdle waits until the queue is empty and no pass runs.
    /// </summary>
    public class SynchronizationManager : ISynchronizationManager, IDisposable
    {
        private readonly ISynchronizationDatabase database;
        private readonly SynchronizationDatabaseHandlesManager handlesManager;
        private readonly ISourceAccessManager sourceAccessManager;
        private readonly IRemoteDataProvider remoteDataProvider;
        private readonly IRSyncConnector rsyncConnector;
        private readonly IActionsAbstractFactory actionsFactory;
        private readonly ITransferTasksManager transfersManager;
        private readonly ITransferTasksFactory transfersFactory;
        private readonly TimeSpan rescanPeriod;

        private readonly object queueLock = new object();
        private readonly LinkedList<IBardLocalPath> queue = new LinkedList<IBardLocalPath>();
        private readonly Dictionary<IBardLocalPath, SynchronizationType> watchedRoots = new Dictionary<IBardLocalPath, SynchronizationType>();
        private readonly object passLock = new object();
        private readonly Thread worker;
        private readonly Timer rescanTimer;
        private bool running;
        private bool disposed;

        /// <summary>
        /// How long one file's transfer may take before the element counts as failed
        /// </summary>
        public static readonly TimeSpan TransferTimeout = TimeSpan.FromHours(2);

        /// <param name="rescanPeriod">How often the watched roots are synchronized again; zero or negative: never</param>
        public SynchronizationManager(ISynchronizationDatabase database, SynchronizationDatabaseHandlesManager handlesManager,
            ISourceAccessManager sourceAccessManager, IRemoteDataProvider remoteDataProvider, IRSyncConnector rsyncConnector,
            IActionsAbstractFactory actionsFactory, ITransferTasksManager transfersManager, ITransferTasksFactory transfersFactory,
            TimeSpan rescanPeriod)
        {
            this.transfersManager = transfersManager;
            this.transfersFactory = transfersFactory;
            this.database = database;
            this.handlesManager = handlesManager;
            this.sourceAccessManager = sourceAccessManager;
            this.remoteDataProvider = remoteDataProvider;
            this.rsyncConnector = rsyncConnector;
            this.actionsFactory = actionsFactory;
            this.rescanPeriod = rescanPeriod;
            // A background thread, so it never keeps the process alive. Dispose waits at most 30
            // seconds for it.
            worker = new Thread(Work) { IsBackground = true, Name = "Background synchronization" };
            worker.Start();
            // With a zero or negative period no timer is made, and rescanTimer stays null.
            if (rescanPeriod > TimeSpan.Zero)
            {
                // Timer callbacks run on the thread pool and can overlap a running pass. Since
                // Enqueue skips roots already waiting, at most one request per root piles up.
                rescanTimer = new Timer(state => RescanWatchedRoots(), null, rescanPeriod, rescanPeriod);
            }
        }

        public ICollection<IBardLocalPath> WatchedRoots
        {
            get
            {
                lock (queueLock)
                {
                    // Returns a copy, so callers can enumerate it while roots are added or
                    // removed.
                    return watchedRoots.Keys.ToList();
                }
            }
        }

        /// <summary>
        /// Queues a pass over the root holding localPath (the whole root: new files elsewhere in it go too)
        /// </summary>
        public void SynchronizeNow(GuiProviderContext guiCtx, IBardLocalPath localPath, SyncNowMode mode)
        {
            // The queue holds only root paths, so the whole root is queued, not just localPath.
            ISynchronizationRoot root = database.FindParentRootNode(localPath);
            Enqueue(root.LocalPath);
        }

        /// <summary>
        /// Synchronizes the folder localPath of its root at once, on the caller's thread; throws when the root or
        /// its remote folder is missing or an element could not be synchronized
        /// </summary>
        public void SynchronizeNowActively(IBardLocalPath localPath)
        {
            ISynchronizationRoot root = database.FindParentRootNode(localPath);
            // Runs on the caller's thread and waits on passLock for any pass of the worker. It
            // bypasses the queue, so WaitForIdle does not wait for it.
            SynchronizationWalker walker = RunPass(root, localPath);
            if (walker.Failed > 0)
            {
                throw new InvalidOperationException(string.Format("{0} elements of {1} could not be synchronized", walker.Failed, localPath));
            }
        }

        /// <param name="synchronizeAtOnce">true: a first pass is queued at once</param>
        public void AddSynchronizationRoot(IBardLocalPath localPath, bool synchronizeAtOnce, SynchronizationType type)
        {
            lock (queueLock)
            {
                // Adding a watched root again replaces its synchronization type.
                watchedRoots[localPath] = type;
            }
            if (synchronizeAtOnce)
            {
                Enqueue(localPath);
            }
        }

        /// <param name="removeFromDatabase">true: the root is also taken out of the synchronization database</param>
        public void RemoveSynchronizationRoot(IBardLocalPath localPath, bool removeFromDatabase)
        {
            lock (queueLock)
            {
                watchedRoots.Remove(localPath);
                // A request still waiting is dropped, but a pass already running finishes.
                // PulseAll wakes WaitForIdle callers, whose condition may now hold.
                queue.Remove(localPath);
                Monitor.PulseAll(queueLock);
            }
            if (removeFromDatabase)
            {
                // Taken under passLock, so the root does not leave the database in the middle of a
                // pass.
                lock (passLock)
                {
                    using (IDatabaseLock dbLock = database.GetDatabaseWriteLock(true))
                    {
                        database.RemoveFromSynchronization(localPath, dbLock);
                    }
                }
            }
        }

        /// <summary>
        /// Watches every root of the database (the agent's start)
        /// </summary>
        public void AddRootsFromDatabase(bool synchronizeAtOnce)
        {
            foreach (ISynchronizationRoot root in database.GetRootElements())
            {
                // The type comes from the root's TwoWaySync flag in the database.
                AddSynchronizationRoot(root.LocalPath, synchronizeAtOnce, root.TwoWaySync ? SynchronizationType.BothWays : SynchronizationType.Local);
            }
        }

        /// <summary>
        /// Waits until no pass is queued or running; false when the timeout passed first
        /// </summary>
        public bool WaitForIdle(TimeSpan timeout)
        {
            // The deadline is fixed once, and each wait gets only the time left, so repeated
            // wakeups never stretch the total. UtcNow keeps local clock shifts out of the sum.
            DateTime end = DateTime.UtcNow + timeout;
            lock (queueLock)
            {
                // running covers the stretch after the worker has taken the last request off the
                // queue.
                while (queue.Count > 0 || running)
                {
                    TimeSpan rest = end - DateTime.UtcNow;
                    if (rest <= TimeSpan.Zero)
                    {
                        return false;
                    }
                    Monitor.Wait(queueLock, rest);
                }
                return true;
            }
        }

        public void Dispose()
        {
            lock (queueLock)
            {
                if (disposed)
                {
                    return;
                }
                // Set under queueLock: from now on Enqueue throws ObjectDisposedException, and the
                // worker leaves at its next check. A second Dispose returns here.
                disposed = true;
                // Waiting requests are dropped; a pass that is running is not interrupted.
                queue.Clear();
                Monitor.PulseAll(queueLock);
            }
            if (rescanTimer != null)
            {
                rescanTimer.Dispose();
            }
            // Waits at most 30 seconds. A pass still running after that goes on in the background
            // thread.
            worker.Join(TimeSpan.FromSeconds(30));
        }

        private void RescanWatchedRoots()
        {
            try
            {
                // WatchedRoots gives a copy taken under the lock, so the loop can run while roots
                // change.
                foreach (IBardLocalPath root in WatchedRoots)
                {
                    Enqueue(root);
                }
            }
            catch (ObjectDisposedException)
            {
                // the timer fired while the manager was being disposed: nothing more to rescan
            }
        }

        private void Enqueue(IBardLocalPath rootPath)
        {
            lock (queueLock)
            {
                if (disposed)
                {
                    throw new ObjectDisposedException(GetType().Name);
                }
                // Contains is linear in the queue length. The queue holds at most one entry per
                // root.
                if (!queue.Contains(rootPath))
                {
                    queue.AddLast(rootPath);
                    Monitor.PulseAll(queueLock);
                }
            }
        }

        private void Work()
        {
            while (true)
            {
                IBardLocalPath rootPath;
                lock (queueLock)
                {
                    // A loop, not a single wait: PulseAll also wakes the worker for changes that
                    // leave nothing to do.
                    while (queue.Count == 0 && !disposed)
                    {
                        Monitor.Wait(queueLock);
                    }
                    if (disposed)
                    {
                        return;
                    }
                    rootPath = queue.First.Value;
                    queue.RemoveFirst();
                    // Set in the same lock that takes the request off the queue. WaitForIdle
                    // therefore never sees an empty queue with running false while a pass is about
                    // to start.
                    running = true;
                }
                try
                {
                    // Looked up again because the root may have left the database since it was
                    // queued. In that case it is only logged.
                    ISynchronizationRoot root = database.GetRootNode(rootPath);
                    if (root == null)
                    {
                        Logger.WriteText("Background synchronization: {0} is no synchronization root any more", new object[] { rootPath });
                    }
                    else
                    {
                        RunPass(root, root.LocalPath);
                    }
                }
                catch (Exception ex)
                {
                    Logger.WriteText("Background synchronization of {0} failed", new object[] { rootPath });
                    Logger.WriteException(ex);
                }
                finally
                {
                    lock (queueLock)
                    {
                        // In finally, so waiters are woken even when the pass threw.
                        running = false;
                        Monitor.PulseAll(queueLock);
                    }
                }
            }
        }

        private SynchronizationWalker RunPass(ISynchronizationRoot root, IBardLocalPath startPath)
        {
            // A pass is two-way if either the database flag or the watched type says so. The
            // watched type can add two-way, never take it away.
            bool twoWay = root.TwoWaySync;
            // queueLock is released before passLock is taken, so the two locks never nest here.
            // Requests can still be queued while a pass runs.
            lock (queueLock)
            {
                SynchronizationType type;
                if (watchedRoots.TryGetValue(root.LocalPath, out type) && type == SynchronizationType.BothWays)
                {
                    twoWay = true;
                }
            }
            var walker = new SynchronizationWalker(database, handlesManager, sourceAccessManager, remoteDataProvider,
                rsyncConnector, actionsFactory, transfersManager, transfersFactory, TransferTimeout, root, twoWay);
            // passLock keeps passes of the worker, SynchronizeNowActively and removals from the
            // database from overlapping.
            lock (passLock)
            {
                walker.Run(startPath);
            }
            Logger.WriteText("Synchronized {0}: {1} uploaded, {2} downloaded, {3} removed remotely, {4} failed",
                new object[] { startPath, walker.Uploaded, walker.Downloaded, walker.RemovedRemotely, walker.Failed });
            return walker;
        }
    }
}
