/*
 * Moves one element of the remote file tree into another folder for the user. Run opens handles to
 * the source's parent and to the target folder. PreparePreconditions then checks the move against
 * ownership rules for non-admin users and against which side belongs to the local synchronization
 * tree; when it refuses, it tells the user through the GUI and returns false. On success, DoMove
 * deals with synchronized roots with other Sids under the source, and DoMoveRecursively then
 * issues remote actions. It does a plain move when the target has no same-named child; otherwise
 * it merges into that child and removes the emptied source folders. Fields set during the checks,
 * such as the remote paths and whether synchronization records must be moved under locks, are read
 * by the later steps.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using IBardCommon.Paths;
using IBardCoreStructure.FunctionalSubsystems.CachedFileSystem;
using IBardCoreStructure.FunctionalSubsystems.LocalDBManagement;
using IBardCoreStructure.FunctionalSubsystems.TransferTasksManagement;
using IBardCoreStructure.HighLevelLogic;
using IBardCoreStructure.HighLevelLogic.GUI;
using IBardCoreStructure.HighLevelLogic.SynchronizationDatabaseWrapper;
using IBardCoreStructure.RemoteCommunication;
using IBardCoreStructure.RemoteCommunication.Actions;
using IBardCoreStructure.RemoteCommunication.RSync;
using IBardCoreStructure.CrashRecovery;
using IBardRemoteActions.Utils;
namespace ZaldaVia.UserActionsFacadeHelpers
{
    class MovePerformer
    {
        public MovePerformer(InternalPath sourceElementPath, InternalPath targetParentFolderPath, IRemoteDataProvider remoteDataProvider,
                IUserQueriesFacade userQueriesFacade, IGuiDispatcher guiProvider,
                IUserActionsFacade actionFacade, ISynchronizationDatabaseHandlesManager synchronizationDatabase, ICrashRecoveryManager crashRecovery,
                ITransferTasksManager transferTasks, IRSyncConnector rsync, IActionsAbstractFactory remoteActionsFactory,
                FileSystemHelper fileSystemHelper, ISynchronizationDatabase localSynchronizationDatabase, bool isUserAdmin, GuiProviderContext guiCtx)
        {
            // Only the two paths are checked for null; the service dependencies are stored as
            // given.
            if (sourceElementPath == null)
                throw new ArgumentNullException("sourceElementPath");
            if (targetParentFolderPath == null)
                throw new ArgumentNullException("targetparentFolderPath");

            this._synchronization = localSynchronizationDatabase;
            this._sourceElementIdPath = sourceElementPath;
            this._targetParentFolderIdPath = targetParentFolderPath;
            this._webServices = remoteDataProvider;
            this._userQueriesFacade = userQueriesFacade;
            this._guiProvider = guiProvider;
            this._synchronizationDatabase = synchronizationDatabase;
            this._crashRecovery = crashRecovery;
            this._transferTasks = transferTasks;
            this._rsyncConnector = rsync;
            this._remoteActionsFactory = remoteActionsFactory;
            this._fileSystemHelper = fileSystemHelper;
            this._userActionFacade = actionFacade;
            this._isUserAdmin = isUserAdmin;
            this._guiCtx = guiCtx;
        }

        public void Run()
        {
            // Both handles are disposed when the using blocks end, whether or not the move goes
            // ahead.
            using (var sourceParentDirectoryHandle = this._fileSystemHelper.ObtainParentHandle(this._sourceElementIdPath))
            using (var targetDirectoryHandle = this._userQueriesFacade.ObtainFileSystemHandle(this._targetParentFolderIdPath))
            {
                // DoMove relies on fields that PreparePreconditions fills, so the checks must run
                // first.
                if (PreparePreconditions(sourceParentDirectoryHandle, targetDirectoryHandle))
                    DoMove(sourceParentDirectoryHandle, targetDirectoryHandle);
            }
        }

        private bool PreparePreconditions(IFileSystemHandle sourceParentDirectoryHandle, IFileSystemHandle targetDirectoryHandle)
        {
            // A source that already lies directly in the target folder would not move at all, so
            // the user is told and nothing happens.
            if (this._sourceElementIdPath.GetParent() == this._targetParentFolderIdPath)
            {
                this._guiProvider.GetGui(_guiCtx).ShowMessage(Language.Resource.UAF_SourceAndDestinationAreTheSame);
                return false;
            }

            targetDirectoryHandle.GetContents();

            long sourceElementDatabaseId;
            // The source handle is opened only to read its remote path and database id; .Value
            // throws InvalidOperationException if the element has no database id.
            using (var sourceElementHandle = this._userQueriesFacade.ObtainFileSystemHandle(this._sourceElementIdPath))
            {
                this._sourceElementRemotePath = sourceElementHandle.GetRemotePath();
                sourceElementDatabaseId = sourceElementHandle.GetElement().DatabaseId.Value;
            }

            this._targetParentFolderRemotePath = targetDirectoryHandle.GetRemotePath();

            var sourceElementName = this._sourceElementRemotePath.GetFileName();
            var targetElementPath = this._targetParentFolderRemotePath.Combine(sourceElementName);
            // A target child with the source's name means the move overwrites it; null means no
            // name clash.
            var overwrittenTargetChild = GetOverwrittenTargetChildIfExists(sourceElementName, targetDirectoryHandle);
             
            this._overwriting = overwrittenTargetChild != null;

            // For non-admin users both elements must have the same owner. For example, a source
            // that the user owns moved into a folder owned by someone else gives the "not owned
            // location" message. A source that the user does not own gives the "not my files"
            // message instead.
            if (this._isUserAdmin == false)
            {
                // GetValueOrDefault turns a missing target database id into 0 rather than
                // throwing.
                long targetDatabaseId = targetDirectoryHandle.GetElement().DatabaseId.GetValueOrDefault();
                IFilePermissions targetPermissions = this._webServices.GetFilePermissions(targetDatabaseId);
                IFilePermissions sourcePermissions = this._webServices.GetFilePermissions(sourceElementDatabaseId);
                if (sourcePermissions.Owner != targetPermissions.Owner)
                {
                    if (!sourcePermissions.IsOwner)
                        this._guiProvider.GetGui(_guiCtx).ShowMessage(Language.Resource.MP_CantMoveFilesNotMyFiles);
                    else
                        this._guiProvider.GetGui(_guiCtx).ShowMessage(Language.Resource.MP_CantMoveFilesOverIntoNotOwnedLocation);
                    return false;
                }
                // The element about to be overwritten must also have the same owner as the source.
                if (this._overwriting)
                {
                    IFilePermissions overwritenPermissions = this._webServices.GetFilePermissions(overwrittenTargetChild.DatabaseId.Value);
                    if (sourcePermissions.Owner != overwritenPermissions.Owner)
                    {
                        this._guiProvider.GetGui(_guiCtx).ShowMessage(Language.Resource.MP_CantOverwriteNotYoursFiles);
                        return false;
                    }
                }
            }
            
            var sourcePartOfLocalStructure = this._fileSystemHelper.IsInSynchronizationTree(sourceParentDirectoryHandle, this._sourceElementIdPath.Last);

            var overwritenPartOfLocalStructure = this._overwriting && this._fileSystemHelper.IsInSynchronizationTree(targetDirectoryHandle, overwrittenTargetChild.InternalId);
            // The overwritten element counts as having synchronized content if it is itself in the
            // synchronization tree, or if some descendant under the target path is synchronized.
            bool overwritenHasSynchronizedDescendant = this._overwriting && (overwritenPartOfLocalStructure || this._fileSystemHelper.HasSynchronizedDescendant(targetElementPath));
            bool targetPartOfLocalStructure = false;

            targetPartOfLocalStructure = this._fileSystemHelper.IsInSynchronizationTree(targetDirectoryHandle);

            // Without overwriting, an unsynchronized element may not enter a synchronized folder.
            // A synchronized element may enter a synchronized folder only when IsLocallyParent
            // relates the two remote paths. Moves into an unsynchronized target pass these checks.
            if (this._overwriting == false)
            {
                if (targetPartOfLocalStructure && !sourcePartOfLocalStructure)
                {
                    this._guiProvider.GetGui(_guiCtx).ShowMessage(Language.Resource.MP_CantMoveNonbackupedFolderToBackuped);
                    return false;
                }
                else if (targetPartOfLocalStructure)
                {
                    Debug.Assert(sourcePartOfLocalStructure);
                    if (!this._fileSystemHelper.IsLocallyParent(this._targetParentFolderRemotePath, this._sourceElementRemotePath))
                    {
                        this._guiProvider.GetGui(_guiCtx).ShowMessage(Language.Resource.MP_CantMoveBackupedFolderToNotRelatedBackupedFolder);
                        return false;
                    }
                }
            }
            else
            {
            // overwriting != null
                if (targetPartOfLocalStructure)
                    throw new InvalidOperationException(Language.Resource.MP_Error_TryRewriteBackupedChildOfNonbackupedElement);
                // If the element to be replaced holds synchronized content, the user is shown the
                // blocking roots and the move is refused. When the element is itself in the tree,
                // its own path is the only root; otherwise the roots are fetched from the remote
                // data provider.
                if (overwritenHasSynchronizedDescendant)
                {
                    var blockingSynchronizationRoots = overwritenPartOfLocalStructure ?
                        new IBardVisualRemotePath[] { targetElementPath } :
                        this._webServices.GetDescendantSynchronizationRoots(targetElementPath);
                    
                    this._guiProvider.GetGui(_guiCtx).ShowOverwriteBlockingElements(blockingSynchronizationRoots);
                    return false;
                }
            }
            
            // If any side touches the synchronization tree, DoMoveRecursively later moves the
            // synchronization records under subtree locks. Otherwise it only rewrites the stored
            // remote paths.
            this._synchronizationHandlingNecessary = sourcePartOfLocalStructure || overwritenHasSynchronizedDescendant || targetPartOfLocalStructure;

            return true;
        }

        private void DoMove(IFileSystemHandle sourceParentDirectoryHandle, IFileSystemHandle targetDirectoryHandle)
        {
            using (var sourceElementHandle = this._userQueriesFacade.ObtainFileSystemHandle(this._sourceElementIdPath))
            {
                // If the user declines to disable synchronization on these roots, nothing is
                // moved. With no such roots, the move goes ahead without asking.
                var otherOwnerChildrenRoosts = this._userActionFacade.GetSynchronizedRootsWithOtherSids(sourceElementHandle.GetRemotePath());
                bool otherChildrenDisabled = true;
                if (otherOwnerChildrenRoosts.Count > 0)
                    otherChildrenDisabled = this._userActionFacade.AskAndDisableSynchronizationOnRoots(otherOwnerChildrenRoosts, _guiCtx);

                if (otherChildrenDisabled)
                    DoMoveRecursively(sourceElementHandle, targetDirectoryHandle, 0, new UploadOverwriteDecisionProvider(_guiProvider));
            }
        }

        private void DoMoveRecursively(IFileSystemHandle sourceElementHandle, IFileSystemHandle targetDirectoryHandle, ulong recursionLevel, IUploadOverwriteDecisionProvider uploadOverwriteDecisionProvider)
        {
            // Checked on every call, so after a cancel the remaining children in a merge are
            // skipped.
            if (uploadOverwriteDecisionProvider.UserCancelled)
                return;

            var sourceElementName = sourceElementHandle.GetElement().Name;
            var overwrittenTargetChild = GetOverwrittenTargetChildIfExists(sourceElementName, targetDirectoryHandle);

            // The field set in PreparePreconditions is recomputed here for each element, because a
            // nested child may clash with a different name in its own target.
            this._overwriting = overwrittenTargetChild != null;

            var sourceElement = this._webServices.GetFile(sourceElementHandle.GetElement().DatabaseId.Value);
            var targetElement = this._webServices.GetFile(targetDirectoryHandle.GetContents().DatabaseId.Value);

            if (!this._overwriting)
            {
                // Captured before the remote move and used as the old path when the stored subtree
                // paths are rewritten.
                var sourcePath = sourceElementHandle.GetRemotePath();
                // The final argument is false here and true in the overwrite branch.
                this._fileSystemHelper.PerformRemoteAction(this._remoteActionsFactory.CreateMoveFileAction(sourceElementHandle.GetElement().DatabaseId.Value, targetDirectoryHandle.GetElement().DatabaseId.Value, false));

                if (this._synchronizationHandlingNecessary) {
                    // The source subtree lock is taken first and the target lock inside it, so
                    // they are released in reverse order.
                    using (var sourceLock = this._synchronizationDatabase.AcquireSubtreeOperationLock(sourceElementHandle.GetRemotePath()))
                    {
                        // A target whose internal id path has a single entry gets no target lock;
                        // the source lock moves to its remote path directly.
                        if (targetDirectoryHandle.GetInternalPath().IdPath.Count > 1) {
                            using (var targetLock = this._synchronizationDatabase.AcquireSubtreeOperationLock(targetDirectoryHandle.GetRemotePath()))
                                sourceLock.MoveTo(targetLock);
                        } else
                        {
                            sourceLock.MoveToWithoutTargetLock(targetDirectoryHandle.GetRemotePath());
                        }
                    }
                } else {
                    var targetPath = targetDirectoryHandle.GetRemotePath().Combine(sourceElementHandle.GetElement().Name);
                    this._synchronization.UpdateSubtreeRemotePaths(sourcePath, targetPath); 
                }


                // Only the top-level call notifies the source's parent. In nested calls that
                // parent is a source folder that the caller removes and then notifies about
                // itself.
                if ( recursionLevel == 0 )
                    this._userQueriesFacade.NotifyChangeInNotSharingParent(sourceElementHandle.GetRemotePath().GetParent());
                this._userQueriesFacade.NotifyChangeInNotSharingParent(targetDirectoryHandle.GetRemotePath());
            }
            else if (uploadOverwriteDecisionProvider.ShouldOverwrite(_guiCtx, targetDirectoryHandle.GetRemotePath().Combine(sourceElementName).FullPath))
            {
                // The existing same-named element becomes the target for the source's children, so
                // a folder is merged into the folder it would replace.
                using (var overwrittenElementHandle = this._userQueriesFacade.ObtainFileSystemHandle(targetDirectoryHandle.GetInternalPath().Combine(overwrittenTargetChild.InternalId))) {
                    sourceElementHandle.Accept(new FSEVisitor((IFile movedFile) =>
                    {
                        // A file is moved remotely into the target folder with the overwrite flag
                        // set, replacing the same-named file there.
                        this._fileSystemHelper.PerformRemoteAction(this._remoteActionsFactory.CreateMoveFileAction(movedFile.DatabaseId.Value, targetDirectoryHandle.GetElement().DatabaseId.Value, true));
                        if (recursionLevel == 0)
                            this._userQueriesFacade.NotifyChangeInNotSharingParent(sourceElementHandle.GetRemotePath().GetParent());
                        this._userQueriesFacade.NotifyChangeInNotSharingParent(targetDirectoryHandle.GetRemotePath());
                    }
                , (IDirectory movedDirectory) =>
                    {
                        // Each child is opened by combining the source's internal path with the
                        // child's id and moved into the existing element one level deeper. For
                        // example, moving folder A into T when T/A exists sends A's children into
                        // T/A and then removes A.
                        foreach (var child in new DirectoryChildren(movedDirectory))
                        {
                            using (var childHandle = this._userQueriesFacade.ObtainFileSystemHandle(sourceElementHandle.GetInternalPath().Combine(child.InternalId)))
                            {
                                DoMoveRecursively(childHandle, overwrittenElementHandle, recursionLevel + 1, uploadOverwriteDecisionProvider);
                            }
                        }
                        // Read before the source directory is removed remotely.
                        var parentForNotify = sourceElementHandle.GetRemotePath().GetParent();
                        this._fileSystemHelper.PerformRemoteAction(this._remoteActionsFactory.CreateRemoveAction(new Int64[] { movedDirectory.DatabaseId.Value }));
                        if (recursionLevel == 0)
                            this._userQueriesFacade.NotifyChangeInNotSharingParent(parentForNotify);
                        this._userQueriesFacade.NotifyChangeInNotSharingParent(targetDirectoryHandle.GetRemotePath());
                    }));
                }
            }
        }

        /// <summary>
        /// Returns the target's child with the given name, or null when there is none, as the
        /// callers' null checks rely on.
        /// </summary>
        private static IFileSystemElement GetOverwrittenTargetChildIfExists(String sourceElementName, IFileSystemHandle targetDirectoryHandle)
        {
            var targetContent = targetDirectoryHandle.GetContents();
            return targetContent.GetChildIfExists(sourceElementName);
        }

        /// <summary>
        /// Refuses when any transfer task's remote path equals the source's path or lies under it.
        /// It reads _sourceElementRemotePath, which is set only by PreparePreconditions.
        /// </summary>
        private bool CheckNoBlockingTransfers()
        {
            if (this._transferTasks.Exists(task => this._sourceElementRemotePath == task.RemotePath || this._sourceElementRemotePath.IsAncestorOf(task.RemotePath)))
            {
                this._guiProvider.GetGui(_guiCtx).ShowMessage(Language.Resource.MP_CantMoveTransferedElement);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Lists a directory's subdirectories first and its files after them, lazily through yield,
        /// so the merge handles child folders before files.
        /// </summary>
        class DirectoryChildren: IEnumerable<IFileSystemElement>
        {
            public DirectoryChildren(IDirectory directory)
            {
                this._directory = directory;
            }

            public IEnumerator<IFileSystemElement> GetEnumerator()
            {
                foreach (var child in this._directory.Subdirectories)
                    yield return child;
                foreach (var child in this._directory.Files)
                    yield return child;
            }

            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
            {
                return this.GetEnumerator();
            }

            private IDirectory _directory;
        }
        private IBardCoreStructure.FunctionalSubsystems.CachedFileSystem.InternalPath _sourceElementIdPath;
        private IBardCoreStructure.FunctionalSubsystems.CachedFileSystem.InternalPath _targetParentFolderIdPath;
        /// <summary>
        /// Null until PreparePreconditions sets it from the source handle.
        /// </summary>
        private IBardVisualRemotePath _sourceElementRemotePath;
        private IBardVisualRemotePath _targetParentFolderRemotePath;
        /// <summary>
        /// Shared state that each DoMoveRecursively call overwrites for the element it is handling.
        /// </summary>
        private Boolean _overwriting;

        private IBardCoreStructure.RemoteCommunication.IRemoteDataProvider _webServices;
        private IBardCoreStructure.HighLevelLogic.IUserQueriesFacade _userQueriesFacade;
        private IBardCoreStructure.HighLevelLogic.GUI.IGuiDispatcher _guiProvider;
        private IBardCoreStructure.HighLevelLogic.SynchronizationDatabaseWrapper.ISynchronizationDatabaseHandlesManager _synchronizationDatabase;
        private IBardCoreStructure.CrashRecovery.ICrashRecoveryManager _crashRecovery;
        private IBardCoreStructure.FunctionalSubsystems.LocalDBManagement.ISynchronizationDatabase _synchronization;
        private readonly IBardCoreStructure.FunctionalSubsystems.TransferTasksManagement.ITransferTasksManager _transferTasks;
        private readonly IBardCoreStructure.RemoteCommunication.RSync.IRSyncConnector _rsyncConnector;
        private readonly IBardCoreStructure.RemoteCommunication.Actions.IActionsAbstractFactory _remoteActionsFactory;
        private readonly Boolean _isUserAdmin;
        private IUserActionsFacade _userActionFacade;
        private FileSystemHelper _fileSystemHelper;
        /// <summary>
        /// Set once in PreparePreconditions and read unchanged by every level of DoMoveRecursively.
        /// </summary>
        private bool _synchronizationHandlingNecessary;
        private GuiProviderContext _guiCtx;
    }
}
