using System;
using IBardCommon.Paths;
using IBardCoreStructure.CrashRecovery;
using IBardCoreStructure.FunctionalSubsystems.CachedFileSystem;
using IBardCoreStructure.HighLevelLogic.SynchronizationDatabaseWrapper;
using IBardCoreStructure.RemoteCommunication.Exceptions;

namespace ZaldaVia.RecoveryInfo
{
    /// <summary>
    /// Guards a delete that the server does only if the element still has the expected revision (DeleteWithRevisionCheckAction).
    /// The revision is not known any more, so the delete is not repeated: if the server removed the element,
    /// the recovery removes its subtree from the synchronization database too; otherwise the element stays as it is.
    /// </summary>
    [Serializable]
    [CrashRecoveryCycle(RecoveryCycleTypes = CrashRecoveryCycleType.CrashRecoveryOnApplicationStart | CrashRecoveryCycleType.AfterCrash | CrashRecoveryCycleType.PeriodicRecovery)]
    public class DeleteFromIBardWithRevisionCheckRecoveryInfo : IBardConfigurableRecoveryInfo
    {
        private readonly IBardVisualRemotePath _remotePath;

        public DeleteFromIBardWithRevisionCheckRecoveryInfo(ISynchronizationDatabaseSubtreeHandle subtreeHandle)
        {
            _remotePath = RemotePathOf(subtreeHandle);
        }

        public override BehaviourAfterRecovery Recover(ICrashRecoveryInfoHandle crashRecoveryHandle)
        {
            try
            {
                bool remoteExists;
                using (IFileSystemHandle handle = Configuration.UserQueriesFacade.GetFileSystemHandle(_remotePath))
                {
                    remoteExists = handle != null;
                }
                if (!remoteExists)
                {
                    using (ISynchronizationDatabaseSubtreeHandle subtreeHandle = AcquireSubtreeHandle(_remotePath))
                    {
                        subtreeHandle.DeleteIfExists();
                    }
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
            return string.Format("Delete {0} from IBard if its revision did not change", _remotePath);
        }
    }
}
