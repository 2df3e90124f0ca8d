/*
 * Completes or rolls back an interrupted rename. Recover first asks the server whether the
 * destination path exists. With that answer it moves the local element, if one was given, forward
 * or back. Only on a remote rename does it rename the database subtree, under fresh locks on both
 * paths. Each step checks the present state before it acts, so a rerun after a partial recovery
 * repeats no move.
 */
using System;
using IBardCommon.Paths;
using IBardCoreStructure.CrashRecovery;
using IBardCoreStructure.FunctionalSubsystems.CachedFileSystem;
using IBardCoreStructure.FunctionalSubsystems.LocalDBManagement;
using IBardCoreStructure.FunctionalSubsystems.WorkingCopies;
using IBardCoreStructure.HighLevelLogic.GUI;
using IBardCoreStructure.HighLevelLogic.SynchronizationDatabaseWrapper;
using IBardCoreStructure.RemoteCommunication.Exceptions;

namespace ZaldaVia.RecoveryInfo
{
    /// <summary>
    /// Guards a rename (UserActionsFacade.RenameWithCymeVelWithGui): the local element (when there is one), the remote element
    /// and the synchronization database. The server decides: if the remote element has the new name the recovery finishes
    /// the rename locally and in the database, otherwise it gives the local element its old name back.
    /// </summary>
    [Serializable]
    [CrashRecoveryCycle(RecoveryCycleTypes = CrashRecoveryCycleType.CrashRecoveryOnApplicationStart | CrashRecoveryCycleType.AfterCrash | CrashRecoveryCycleType.PeriodicRecovery)]
    public class RenameRecoveryInfo : IBardConfigurableRecoveryInfo
    {
        private readonly IBardVisualRemotePath _sourcePath;
        private readonly IBardVisualRemotePath _destinationPath;
        private readonly IBardLocalPath _localPath;

        /// <summary>
        /// This overload is for renames that have no local element; the null local path makes
        /// Recover skip the local step.
        /// </summary>
        public RenameRecoveryInfo(ISynchronizationDatabaseSubtreeHandle source, ISynchronizationDatabaseSubtreeHandle destination, GuiProviderContext guiCtx)
            : this(source, destination, null, guiCtx)
        {
        }

        public RenameRecoveryInfo(ISynchronizationDatabaseSubtreeHandle source, ISynchronizationDatabaseSubtreeHandle destination, IBardLocalPath localPath, GuiProviderContext guiCtx)
        {
            // Only paths are kept from the handles; the locks they held are taken again in
            // Recover.
            _sourcePath = RemotePathOf(source);
            _destinationPath = RemotePathOf(destination);
            _localPath = localPath;
        }

        public override BehaviourAfterRecovery Recover(ICrashRecoveryInfoHandle crashRecoveryHandle)
        {
            try
            {
                bool renamedRemotely;
                using (IFileSystemHandle destination = Configuration.UserQueriesFacade.GetFileSystemHandle(_destinationPath))
                {
                    // The destination's existence alone decides the outcome for every later step.
                    renamedRemotely = destination != null;
                }

                IBardLocalPath newLocalPath = null;
                if (_localPath != null)
                {
                    // The new local name is the old parent plus the remote destination's file
                    // name, so C:\data\old.txt with destination /x/new.txt gives C:\data\new.txt.
                    newLocalPath = _localPath.GetParent().Combine(_destinationPath.GetFileName());
                    using (ISourceConnection connection = Configuration.AccessManager.CreateConnection(_localPath))
                    {
                        // The element is moved forward only when the old name exists and the new
                        // one does not, so an existing file at the new name is never overwritten.
                        // The else branch moves it back only in the reverse situation. Any other
                        // state is left as it is.
                        if (renamedRemotely && connection.Exists(_localPath) && !connection.Exists(newLocalPath))
                        {
                            connection.Move(_localPath, newLocalPath);
                        }
                        else if (!renamedRemotely && connection.Exists(newLocalPath) && !connection.Exists(_localPath))
                        {
                            // The server kept the old name, so the local element takes its old
                            // name back.
                            connection.Move(newLocalPath, _localPath);
                        }
                    }
                }

                ISynchronizationDatabase database = Configuration.SynchronizationDatabase;
                // The database is renamed only while it still has the source, so a rerun after the
                // database step changes nothing.
                if (renamedRemotely && (database.FileExistsInDatabase(_sourcePath) || database.FolderExistsInDatabase(_sourcePath)))
                {
                    // Both subtree locks are taken again here and released at the end of the using
                    // block.
                    using (ISynchronizationDatabaseSubtreeHandle source = AcquireSubtreeHandle(_sourcePath))
                    using (ISynchronizationDatabaseSubtreeHandle destination = AcquireSubtreeHandle(_destinationPath))
                    {
                        // With a local element, the database rename is also given its new local
                        // path, the one computed above.
                        if (newLocalPath != null)
                        {
                            source.RenameTo(destination, newLocalPath);
                        }
                        else
                        {
                            source.RenameTo(destination);
                        }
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
            return string.Format("Rename {0} to {1}", _sourcePath, _destinationPath);
        }
    }
}
