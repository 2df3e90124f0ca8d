/*
 * Finishes an interrupted remote removal during crash recovery, keeping only the remote path
 * across the crash. Recover looks the element up by that path. If the element is still there with
 * a database id, it asks the server to remove it through a single-action session. It then takes
 * the subtree lock again and deletes the subtree from the synchronization database. Every service
 * it uses comes from Configuration, which stays null until the base class's Initialize has run.
 */
using System;
using System.Collections.Generic;
using IBardCommon.Paths;
using IBardCoreStructure.CrashRecovery;
using IBardCoreStructure.FunctionalSubsystems.CachedFileSystem;
using IBardCoreStructure.HighLevelLogic.GUI;
using IBardCoreStructure.HighLevelLogic.SynchronizationDatabaseWrapper;
using IBardCoreStructure.RemoteCommunication.Exceptions;
using IBardCoreStructure.RemoteCommunication.RSync;

namespace ZaldaVia.RecoveryInfo
{
    /// <summary>
    /// Guards the removal of a remote element (RemoveSubtreeHandler, DeleteFromIBardSimpleAction):
    /// the recovery finishes it, removing the element if it is still there and its subtree from the synchronization database.
    /// </summary>
    [Serializable]
    [CrashRecoveryCycle(RecoveryCycleTypes = CrashRecoveryCycleType.CrashRecoveryOnApplicationStart | CrashRecoveryCycleType.AfterCrash | CrashRecoveryCycleType.PeriodicRecovery)]
    public class DeleteFromIBardRecoveryInfo : IBardConfigurableRecoveryInfo
    {
        private readonly IBardVisualRemotePath _remotePath;

        /// <summary>
        /// The GUI context is not kept, and a null handle leaves the path null.
        /// </summary>
        public DeleteFromIBardRecoveryInfo(ISynchronizationDatabaseSubtreeHandle subtreeHandle, GuiProviderContext guiCtx)
        {
            _remotePath = RemotePathOf(subtreeHandle);
        }

        public override BehaviourAfterRecovery Recover(ICrashRecoveryInfoHandle crashRecoveryHandle)
        {
            try
            {
                using (IFileSystemHandle handle = Configuration.UserQueriesFacade.GetFileSystemHandle(_remotePath))
                {
                    // When there is no handle or no database id, the server call is skipped, but
                    // the database step below still runs.
                    long? elementId = handle == null ? null : handle.GetElement().DatabaseId;
                    if (elementId.HasValue)
                    {
                        var removeAction = Configuration.ActionsAbstractFactory.CreateRemoveAction(new List<long> { elementId.Value });
                        using (IRemoteActionSession session = Configuration.RsyncConnector.CreateNoTimeoutSingleActionSession())
                        {
                            session.PerformAction(removeAction);
                        }
                    }
                }
                using (ISynchronizationDatabaseSubtreeHandle subtreeHandle = AcquireSubtreeHandle(_remotePath))
                {
                    subtreeHandle.DeleteIfExists();
                }
            }
            catch (ConnectionLostException)
            {
                // A lost connection at any step returns CLOSE_SESSION instead of removing the
                // info; other exceptions leave the method.
                return BehaviourAfterRecovery.CLOSE_SESSION;
            }
            return BehaviourAfterRecovery.RemoveRecoveryInfo;
        }

        public override string ToString()
        {
            return string.Format("Delete {0} from IBard", _remotePath);
        }
    }
}
