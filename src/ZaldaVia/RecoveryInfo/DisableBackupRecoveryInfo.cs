/*
 * Finishes an interrupted backup disable in three steps, each tolerant of work already done.
 * First, the server root is removed only if the remote element still exists, is synchronized, has
 * a database id and counts as a root, either locally or on the server. Second, the local root is
 * removed from the background synchronization manager when that manager is configured. Third, the
 * subtree leaves the synchronization database, and a missing entry is ignored. A
 * ConnectionLostException from any step returns CLOSE_SESSION instead of RemoveRecoveryInfo. Any
 * other exception leaves Recover.
 */
using System;
using System.Linq;
using IBardCommon.Paths;
using IBardCoreStructure.CrashRecovery;
using IBardCoreStructure.FunctionalSubsystems.CachedFileSystem;
using IBardCoreStructure.FunctionalSubsystems.LocalDBManagement;
using IBardCoreStructure.HighLevelLogic.SynchronizationDatabaseWrapper;
using IBardCoreStructure.RemoteCommunication.Exceptions;
using IBardCoreStructure.RemoteCommunication.RSync;

namespace ZaldaVia.RecoveryInfo
{
    /// <summary>
    /// Guards disabling the backup of a remote folder (SyncRecoveryHandler, DisableBackupSimpleAction, TaskManagementFacade.DisableBackup):
    /// the recovery finishes it, removing the synchronization root on the server if it is still one,
    /// then the root from the background synchronization and the subtree from the synchronization database.
    /// </summary>
    [Serializable]
    [CrashRecoveryCycle(RecoveryCycleTypes = CrashRecoveryCycleType.CrashRecoveryOnApplicationStart | CrashRecoveryCycleType.AfterCrash | CrashRecoveryCycleType.PeriodicRecovery)]
    public class DisableBackupRecoveryInfo : IBardConfigurableRecoveryInfo
    {
        /// <summary>
        /// Only the remote path is serialized; the subtree handle given to the constructor is not
        /// kept.
        /// </summary>
        private readonly IBardVisualRemotePath _remotePath;

        public DisableBackupRecoveryInfo(ISynchronizationDatabaseSubtreeHandle subtreeHandle)
        {
            _remotePath = RemotePathOf(subtreeHandle);
        }

        public override BehaviourAfterRecovery Recover(ICrashRecoveryInfoHandle crashRecoveryHandle)
        {
            try
            {
                ISynchronizationDatabase database = Configuration.SynchronizationDatabase;
                // The local root is looked up by its target remote path before anything is
                // removed, because its LocalPath is still needed for the background manager after
                // the database step has run.
                ISynchronizationRoot localRoot = database.GetRootElements().FirstOrDefault(r => r.TargetRemotePath == _remotePath);
                using (IFileSystemHandle handle = Configuration.UserQueriesFacade.GetFileSystemHandle(_remotePath))
                {
                    if (handle != null)
                    {
                        IFileSystemElement element = handle.GetElement();
                        // The server is asked only when no local root matches, because || stops at
                        // a local match.
                        bool isRoot = localRoot != null || Configuration.UserQueriesFacade.IsSynchronizationRoot(_remotePath);
                        // The removal action is built from the element's database id, so an
                        // element without one, or one that is not synchronized, skips the server
                        // step even when it is a root.
                        if (isRoot && element.IsSynchronized && element.DatabaseId.HasValue)
                        {
                            var action = Configuration.ActionsAbstractFactory.CreateRemoveSynchronizationRootAction(element.DatabaseId.Value, Configuration.RsyncConnector.Sid);
                            // A session made for this one action is disposed as soon as the action
                            // returns.
                            using (IRemoteActionSession session = Configuration.RsyncConnector.CreateSingleActionSession())
                            {
                                session.PerformAction(action);
                            }
                        }
                    }
                }
                // Without a local root there is no local path to hand to the manager, and a null
                // manager means this step is skipped.
                if (localRoot != null && Configuration.BackgroundSynchronizationManager != null)
                {
                    Configuration.BackgroundSynchronizationManager.RemoveSynchronizationRoot(localRoot.LocalPath, false);
                }
                // An ElementNotFoundException means the subtree is already gone, for example after
                // the interrupted operation or an earlier recovery got that far, so the recovery
                // still ends with RemoveRecoveryInfo.
                try
                {
                    database.RemoveFromSynchronization(_remotePath);
                }
                catch (ElementNotFoundException)
                {
                }
            }
            catch (ConnectionLostException)
            {
                return BehaviourAfterRecovery.CLOSE_SESSION;
            }
            return BehaviourAfterRecovery.RemoveRecoveryInfo;
        }

        public override string ToString()
        {
            return string.Format("Disable the backup of {0}", _remotePath);
        }
    }
}
