/*
 * Makes the synchronization database agree with the server after an interrupted move. The
 * element's new path is the destination folder plus the source's file name. The server having an
 * element at that path counts as proof of the move. Only then, and only while the database still
 * has the source as a file or folder, are the subtree's remote paths rewritten. A move the server
 * never did leaves the database untouched.
 */
using System;
using IBardCommon.Paths;
using IBardCoreStructure.CrashRecovery;
using IBardCoreStructure.FunctionalSubsystems.CachedFileSystem;
using IBardCoreStructure.FunctionalSubsystems.LocalDBManagement;
using IBardCoreStructure.RemoteCommunication.Exceptions;

namespace ZaldaVia.RecoveryInfo
{
    /// <summary>
    /// Guards moving a remote element into another remote folder (FileMoveCoordinator): if the server moved it,
    /// the recovery moves its subtree in the synchronization database too; otherwise nothing was moved.
    /// </summary>
    [Serializable]
    [CrashRecoveryCycle(RecoveryCycleTypes = CrashRecoveryCycleType.CrashRecoveryOnApplicationStart | CrashRecoveryCycleType.AfterCrash | CrashRecoveryCycleType.PeriodicRecovery)]
    public class MoveInIBardRecoveryInfo : IBardConfigurableRecoveryInfo
    {
        /// <summary>
        /// Both paths are persisted as given, so the destination must be the folder the element
        /// moves into, not the element's new path.
        /// </summary>
        private readonly IBardVisualRemotePath _sourcePath;
        private readonly IBardVisualRemotePath _destinationFolderPath;

        public MoveInIBardRecoveryInfo(IBardVisualRemotePath sourcePath, IBardVisualRemotePath destinationFolderPath)
        {
            _sourcePath = sourcePath;
            _destinationFolderPath = destinationFolderPath;
        }

        public override BehaviourAfterRecovery Recover(ICrashRecoveryInfoHandle crashRecoveryHandle)
        {
            try
            {
                // The name stays the same across the move, so a source /A/report.txt with
                // destination folder /B is looked for at /B/report.txt.
                IBardVisualRemotePath destinationPath = _destinationFolderPath.Combine(_sourcePath.GetFileName());
                bool moved;
                using (IFileSystemHandle destination = Configuration.UserQueriesFacade.GetFileSystemHandle(destinationPath))
                {
                    // The handle is only tested for null and then disposed; a null handle means
                    // the server has nothing at the new path.
                    moved = destination != null;
                }
                ISynchronizationDatabase database = Configuration.SynchronizationDatabase;
                // A database that already shows the source under its new path no longer has it at
                // the old one, so a second run rewrites nothing.
                if (moved && (database.FileExistsInDatabase(_sourcePath) || database.FolderExistsInDatabase(_sourcePath)))
                {
                    database.UpdateSubtreeRemotePaths(_sourcePath, destinationPath);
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
            return string.Format("Move {0} into {1}", _sourcePath, _destinationFolderPath);
        }
    }
}
