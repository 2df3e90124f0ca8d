/*
 * Restores a two-way synchronization root for a local path after a crash or at session init. It
 * reconciles the server folder, the local synchronization database and the background manager.
 * Recover looks up the remote folder and checks whether the local path is already a database root.
 * A missing server folder drops the path from synchronization, and a present folder that is not
 * yet a root is marked on the server if needed and recorded locally. In every case the path is
 * then handed to the background manager.
 */
using System;
using IBardCommon.Paths;
using IBardCoreStructure.CrashRecovery;
using IBardCoreStructure.FunctionalSubsystems.CachedFileSystem;
using IBardCoreStructure.HighLevelLogic.BGSynchronizationManagement;
using IBardCoreStructure.HighLevelLogic.SynchronizationDatabaseWrapper;
using IBardCoreStructure.RemoteCommunication;
using IBardCoreStructure.RemoteCommunication.Actions;
using IBardCoreStructure.RemoteCommunication.RSync;
using IBardCrashRecovery;
using Utils;
using System.Runtime.Serialization;

namespace ZaldaVia.RecoveryInfo
{
    [Serializable]
    [CrashRecoveryCycle(RecoveryCycleTypes = CrashRecoveryCycleType.AfterCrash | CrashRecoveryCycleType.SessionInit)]
    public class SynchronizationToIBardRecoveryInfo : IBardLocalCrashRecoveryInfo
    {
        /// <summary>
        /// Data serialized without this field deserializes with it left false.
        /// </summary>
        [OptionalField]
        private readonly bool _isSynchronizeContent;

        public SynchronizationToIBardRecoveryInfo(ISynchronizationDatabaseSubtreeHandle targetSubtreeHandle, IBardLocalPath localSourcePath, bool compressPackages, bool forceVSS, bool isSynchronizeContent) :
            base(targetSubtreeHandle, localSourcePath, compressPackages, forceVSS)
        {
            _isSynchronizeContent = isSynchronizeContent;
        }

        public bool IsSynchronizeContent
        {
            get { return _isSynchronizeContent; }
        }

        public override BehaviourAfterRecovery Recover(ICrashRecoveryInfoHandle crashRecoveryHandle)
        {
            // Both handles are disposed when Recover returns. A null remotePathHandle means the
            // target folder does not exist on the server.
            using (var remotePathHandle = Configuration.UserQueriesFacade.GetFileSystemHandle(TargetRemotePath))
            using (var handle = Configuration.AccessManager.CreateConnection(LocalSourcePath))
            {
                IFileSystemElement targetFSElement = null;
                var pathExists = false;
                var isRootSectionOnList = false;
                if (remotePathHandle != null)
                {
                    pathExists = true;
                    targetFSElement = remotePathHandle.GetElement();
                }
                // Linear scan matching roots by local path, stopping at the first hit.
                foreach (var root in Configuration.SynchronizationDatabase.GetRootElements())
                {
                    if (root.LocalPath == LocalSourcePath)
                    {
                        isRootSectionOnList = true;
                        break;
                    }
                }
                if (pathExists == false) // nie istnieje katalog do synchronizacji na serwerze, trzeba go usunąć z listy
                {
                    // The lock spans both the existence check and the removal, and it is handed to
                    // RemoveFromSynchronization.
                    using (var tokenLock = Configuration.SynchronizationDatabase.GetDatabaseWriteLock(true))
                    {
                        var isRecordExists = Configuration.SynchronizationDatabase.IsSynchronized(LocalSourcePath);
                        
                        if (isRecordExists)
                            Configuration.SynchronizationDatabase.RemoveFromSynchronization(LocalSourcePath, tokenLock);
                    }
                }
                else if (isRootSectionOnList == false)
                {
                    // Reached when the folder exists on the server but the local path is not a
                    // root. The server-side root action runs only if the element is not yet
                    // synchronized, and it runs in its own single-action session.
                    if (targetFSElement.IsSynchronized == false) // nie istnieje działanie, które dodaje korzeń w drzewie synchronizacji
                    {
                        var action = Configuration.ActionsAbstractFactory.CreateAddTwoWaySynchronizationRootAction(targetFSElement.DatabaseId.Value);
                        using (var session = Configuration.RsyncConnector.CreateSingleActionSession())
                            session.PerformAction(action);
                    }
                    // Records the subtree with the element's encryption, this info's compression
                    // and VSS settings and the element's database id. DatabaseId must hold a
                    // value, or .Value throws.
                    TargetSubtreeHandle.Create(LocalSourcePath, handle.GetInfo(LocalSourcePath), new RemoteFileDescription(targetFSElement.Encryption, CompressPackages, false), ForceVSS, targetFSElement.DatabaseId.Value, null, null, true);
                }

                // Runs after every branch, including the one that just removed the path from the
                // database.
                Configuration.BackgroundSynchronizationManager.AddSynchronizationRoot(LocalSourcePath, true, SynchronizationType.BothWays);
                return BehaviourAfterRecovery.CONTINUE;
            }
        }

        public override string ToString()
        {
            return string.Format("(pakiety skompresowane: {0}, forceVss: {1}, ścieżka lokalna: {2})", CompressPackages, LocalSourcePath);
        }
    }
}
