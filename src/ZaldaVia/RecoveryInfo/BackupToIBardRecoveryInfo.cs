/*
 * Serializable recovery record for backing up a local path into a remote target, replayed after a
 * crash or an update as its attribute declares. Recover checks three things: whether a handle to
 * the remote target can be obtained, whether the local path is already a synchronization root, and
 * whether the remote element is synchronized. Depending on the answers it either removes the path
 * from synchronization or registers it remotely and in the target subtree. On any branch that does
 * not throw, it then adds the path as a local background synchronization root and returns Remove.
 */
using System;
using System.Runtime.Serialization;
using IBardCommon.Paths;
using IBardCoreStructure.CrashRecovery;
using IBardCoreStructure.FunctionalSubsystems.CachedFileSystem;
using IBardCoreStructure.FunctionalSubsystems.LocalDBManagement;
using IBardCoreStructure.FunctionalSubsystems.WorkingCopies;
using IBardCoreStructure.HighLevelLogic.BGSynchronizationManagement;
using IBardCoreStructure.HighLevelLogic.SynchronizationDatabaseWrapper;
using IBardCoreStructure.RemoteCommunication;
using IBardCoreStructure.RemoteCommunication.Actions.Synchronize;
using IBardCoreStructure.RemoteCommunication.Exceptions.RSyncExceptions;
using IBardCoreStructure.RemoteCommunication.RSync;
using IBardCoreStructure.TaskScheduler;

namespace ZaldaVia.RecoveryInfo
{
    /// <summary>
    /// Informacja o odzyskaniu operacji "zrób kopię zapasową i przenieś do iBard'a" po awarii.
    /// </summary>
    [Serializable]
    [CrashRecoveryCycle(RecoveryCycleTypes = CrashRecoveryCycleType.AfterCrash | CrashRecoveryCycleType.AfterUpdate)]
    public class BackupToIBardRecoveryInfo : IBardLocalCrashRecoveryInfo
    {
        /// <summary>
        /// Marked optional so that records serialized without this field still deserialize, with
        /// the value left at 0.
        /// </summary>
        [OptionalField]
        private readonly long _scheduleId;
        /// <summary>
        /// Tworzy nowy obiekt.
        /// </summary>
        /// <param name="targetSubtreeHandle">Uchwyt do starego drzewa.</param>
        /// <param name="localSourcePath">Ściężka do pliku lokalnego.</param>
        /// <param name="compressPackages">Czy pakiety mają być kompresowane?</param>
        public BackupToIBardRecoveryInfo(ISynchronizationDatabaseSubtreeHandle targetSubtreeHandle,
            IBardLocalPath localSourcePath, bool compressPackages, bool forceVSS, long schduleId)
            : base(targetSubtreeHandle, localSourcePath, compressPackages, forceVSS)
        {
            _scheduleId = schduleId;
        }

        /// <summary>
        /// Id zadania.
        /// </summary>
        public long ScheduleId
        {
            get { return _scheduleId; }
        }

        /// <summary>
        /// The using blocks dispose the remote handle and the source connection even when a later
        /// step throws. Any exception other than ScheduleNotFoundException propagates out of
        /// Recover.
        /// </summary>
        public override BehaviourAfterRecovery Recover(ICrashRecoveryInfoHandle crashRecoveryHandle)
        {
            bool pathPresent = false;
            bool pathInIBard = false;
            //pobranie uchwytu do systemu plików
            using (IFileSystemHandle useraHandle = Configuration.UserQueriesFacade.GetFileSystemHandle(TargetRemotePath))
            using (ISourceConnection sourceConnection = Configuration.AccessManager.CreateConnection(LocalSourcePath)
            )
            {
                // pathPresent records whether a handle for TargetRemotePath was obtained, and
                // fileElement is only read when it was.
                IFileSystemElement fileElement = null;
                // sprawdzenie czy plik wskazywany przez LocalSourcePath istnieje
                if (useraHandle != null)
                {
                    pathPresent = true;
                    fileElement = useraHandle.GetElement();
                }

                // Linear scan over all roots that stops at the first whose LocalPath equals
                // LocalSourcePath under the path type's == operator.
                var existingPaths = Configuration.SynchronizationDatabase.GetRootElements();

                foreach (ISynchronizationRoot root in existingPaths)
                {
                    if (root.LocalPath == LocalSourcePath)
                    {
                        pathInIBard = true;
                        break;
                    }
                }

                // No remote target: under a database write lock, LocalSourcePath is removed from
                // synchronization if it is still marked as synchronized.
                if (!pathPresent)
                {
                    using (IDatabaseLock dbLock = Configuration.SynchronizationDatabase.GetDatabaseWriteLock(true))
                    {
                        bool isSynchronizedRoot = Configuration.SynchronizationDatabase.IsSynchronized(LocalSourcePath);
                        if (isSynchronizedRoot)
                        {
                            Configuration.SynchronizationDatabase.RemoveFromSynchronization(LocalSourcePath, dbLock);
                        }
                    }

                }
                else if (!pathInIBard)
                {
                    // The remote target exists but the path is not yet a root. The schedule name
                    // is looked up by ScheduleId and used to register the remote element as a
                    // synchronization root, unless it is already synchronized.
                    string ibardScheduleName = Configuration.SynchronizationDatabase.GetScheduleName(ScheduleId);
                    if (!fileElement.IsSynchronized)
                    {
                        {
                            var createLocationAction =
                                Configuration.ActionsAbstractFactory.CreateAddSynchronizationRootAction(
                                    fileElement.DatabaseId.Value, Configuration.RsyncConnector.Sid, ibardScheduleName);
                            try
                            {
                                using (IRemoteActionSession session = Configuration.RsyncConnector.CreateSingleActionSession())
                                {
                                    session.PerformAction(createLocationAction);
                                }
                            }
                            catch (ScheduleNotFoundException)
                            {
                                // When the server does not know the schedule, the schedule is
                                // loaded and persisted, then the same action is sent once more in
                                // a new session; a second failure propagates.
                                Schedule schedule = Configuration.SchedulesFacade.GetSchedule(ScheduleId);
                                Configuration.SchedulesFacade.Persist(schedule);
                                // jeżeli informacja o zadaniu nie została wysłana na serwer synchronizacji .

                                using (IRemoteActionSession session = Configuration.RsyncConnector.CreateSingleActionSession())
                                {
                                    session.PerformAction(createLocationAction);
                                }

                            }

                        }


                    }
                    // Registers the path in the target subtree with the element's encryption, the
                    // CompressPackages flag and ScheduleId; fileElement.DatabaseId must have a
                    // value here.
                    TargetSubtreeHandle.Create(LocalSourcePath, sourceConnection.GetInfo(LocalSourcePath), new RemoteFileDescription(fileElement.Encryption, CompressPackages, false),
                        ForceVSS,
      fileElement.DatabaseId.Value, ScheduleId, null, false);


                }


                // Reached on every branch that does not throw, including when the path is already
                // a root.
                Configuration.BackgroundSynchronizationManager.AddSynchronizationRoot(LocalSourcePath, true, SynchronizationType.Local);
                return BehaviourAfterRecovery.Remove;
            }
        }

        /// <summary>
        /// Zwraca komunikat reprezentujący zadanie.
        /// </summary>
        public override string ToString()
        {
            // Only argument {1}, the local path, appears in the message; argument {0} is passed
            // but not referenced by the format.
            return String.Format("Poczekaj na zakończenie tworzenia pakietu dla lokalizacji {1} i go przenieś.", CompressPackages, LocalSourcePath);
        }
    }
}
