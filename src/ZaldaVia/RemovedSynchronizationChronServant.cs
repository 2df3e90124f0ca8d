/*
 * Runs as a chron servant: UTC based, with a constant period of ten minutes by default, and a
 * first run at construction time unless one is given. Each Serve goes through the database roots
 * and locates each root's target on the server. A root is dropped from the synchronization
 * manager, when there is one, and then from the database.
 */
using IBardCoreStructure.FunctionalSubsystems.TransferTasksManagement;
using IBardCoreStructure.FunctionalSubsystems.LocalDBManagement;
using IBardCoreStructure.HighLevelLogic.BGSynchronizationManagement;
using IBardCoreStructure.RemoteCommunication;
using System;
using Utils;
using Utils.Chronic;

namespace ZaldaVia
{
    /// <summary>
    /// Drops the synchronization roots whose remote folder the service no longer has: the root stops being
    /// watched by the synchronization manager and leaves the synchronization database. A root is judged only
    /// when its user folder is found, so a failed or empty listing removes nothing.
    /// </summary>
    public class RemovedSynchronizationChronServant : ChronServant
    {
        public static readonly TimeSpan DefaultPeriod = TimeSpan.FromMinutes(10);

        private readonly ISynchronizationDatabase database;
        private readonly IRemoteDataProvider remoteDataProvider;
        private readonly ISynchronizationManager synchronizationManager;

        /// <summary>
        /// This constructor schedules the first run for now and uses the default ten-minute period.
        /// </summary>
        public RemovedSynchronizationChronServant(ISynchronizationDatabase database, IRemoteDataProvider remoteDataProvider, ISynchronizationManager synchronizationManager)
            : this(database, remoteDataProvider, synchronizationManager, DateTime.UtcNow, DefaultPeriod)
        {
        }

        public RemovedSynchronizationChronServant(ISynchronizationDatabase database, IRemoteDataProvider remoteDataProvider, ISynchronizationManager synchronizationManager, DateTime firstRunUtc, TimeSpan period)
            : base(firstRunUtc, period, ChronType.UTCBased, ServantRestDelayStrategy.ConstantPeriod, "RemovedSynchronizationChronServant")
        {
            this.database = database;
            this.remoteDataProvider = remoteDataProvider;
            this.synchronizationManager = synchronizationManager;
        }

        public override void Serve()
        {
            foreach (ISynchronizationRoot root in database.GetRootElements())
            {
                bool userFolderFound;
                IRemoteFileData remoteFolder = new RemoteElementLocator(remoteDataProvider).Find(root.TargetRemotePath, out userFolderFound);
                // Only a found user folder lets a root be judged. A remote target that is a folder
                // keeps the root. A target that is missing (null) or is a file removes it.
                if (!userFolderFound || (remoteFolder != null && remoteFolder.IsFolder))
                {
                    continue;
                }
                Logger.WriteText("The remote folder {0} of the synchronization root {1} is gone: the root is removed",
                    new object[] { root.TargetRemotePath, root.LocalPath });
                // The manager may be null, and then only the database entry is removed.
                if (synchronizationManager != null)
                {
                    synchronizationManager.RemoveSynchronizationRoot(root.LocalPath, false);
                }
                // A write lock is taken for each removed root and released before the next root is
                // checked, so the lock is not held across remote lookups.
                using (IDatabaseLock dbLock = database.GetDatabaseWriteLock(true))
                {
                    database.RemoveFromSynchronization(root.LocalPath, dbLock);
                }
            }
        }
    }
}
