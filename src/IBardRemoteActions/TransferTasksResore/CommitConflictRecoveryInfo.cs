/*
 * Serializes only the local path. A manager passed to Initialize after deserialization is
 * preferred over the configuration's background manager. Recover delegates to ResynchronizeRoot,
 * which UpdateTransferTaskRecoveryInfo also uses.
 */
using System;
using IBardCommon.Paths;
using IBardCoreStructure.CrashRecovery;
using IBardCoreStructure.FunctionalSubsystems.LocalDBManagement;
using IBardCoreStructure.HighLevelLogic.BGSynchronizationManagement;
using IBardCrashRecovery;
using ZaldaVia.RecoveryInfo;

namespace IBardRemoteActions.TransferTasksResore
{
    /// <summary>
    /// Guards resolving a two-way commit conflict of a local element: the recovery synchronizes the element's root again,
    /// which finds and resolves the conflict anew.
    /// </summary>
    [Serializable]
    [CrashRecoveryCycle(RecoveryCycleTypes = CrashRecoveryCycleType.CrashRecoveryOnApplicationStart | CrashRecoveryCycleType.AfterCrash | CrashRecoveryCycleType.PeriodicRecovery)]
    public class CommitConflictRecoveryInfo : IBardConfigurableRecoveryInfo
    {
        /// <summary>
        /// The element's path: the only state kept in the serialized record, and the key used to
        /// find its root.
        /// </summary>
        private readonly IBardLocalPath _localPath;
        /// <summary>
        /// Not serialized, so it is null after the record is read back until Initialize runs;
        /// Recover then falls back to the configuration's manager.
        /// </summary>
        [NonSerialized]
        private ISynchronizationManager _synchronizationManager;

        public CommitConflictRecoveryInfo(IBardLocalPath localPath)
        {
            _localPath = localPath;
        }

        /// <summary>
        /// Stores the configuration through the base overload, then stores the manager that Recover
        /// should prefer.
        /// </summary>
        public void Initialize(IBardRecoveryConfiguration configuration, ISynchronizationManager synchronizationManager)
        {
            Initialize(configuration, _loggedUserContext);
            _synchronizationManager = synchronizationManager;
        }

        public override BehaviourAfterRecovery Recover(ICrashRecoveryInfoHandle crashRecoveryHandle)
        {
            return ResynchronizeRoot(Configuration.SynchronizationDatabase, _synchronizationManager ?? Configuration.BackgroundSynchronizationManager, _localPath);
        }

        /// <summary>
        /// Returns RemoveRecoveryInfo when no root is found or once synchronization has been
        /// started. It returns CONTINUE only when there is no manager to synchronize with.
        /// </summary>
        internal static BehaviourAfterRecovery ResynchronizeRoot(ISynchronizationDatabase database, ISynchronizationManager synchronizationManager, IBardLocalPath localPath)
        {
            ISynchronizationRoot root;
            try
            {
                // Only ElementNotFoundException is caught; any other exception from the lookup
                // leaves this method.
                root = database.FindParentRootNode(localPath);
            }
            catch (ElementNotFoundException)
            {
                // the element is not synchronized any more: nothing to finish
                return BehaviourAfterRecovery.RemoveRecoveryInfo;
            }
            if (synchronizationManager == null)
            {
                return BehaviourAfterRecovery.CONTINUE;
            }
            // The root's path is synchronized, not the element's own path, so the whole root is
            // processed again.
            synchronizationManager.SynchronizeNowActively(root.LocalPath);
            return BehaviourAfterRecovery.RemoveRecoveryInfo;
        }

        public override string ToString()
        {
            return string.Format("Resolve the two-way conflict of {0}", _localPath);
        }
    }
}
