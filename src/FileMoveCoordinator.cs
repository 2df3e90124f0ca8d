using IBardCommon.Paths;
using IBardCoreStructure.CrashRecovery;
using IBardCoreStructure.FunctionalSubsystems.CachedFileSystem;
using IBardCoreStructure.FunctionalSubsystems.LocalDBManagement;
using IBardCoreStructure.FunctionalSubsystems.TransferTasksManagement;
using IBardCoreStructure.HighLevelLogic;
using IBardCoreStructure.HighLevelLogic.GUI;
using IBardCoreStructure.HighLevelLogic.SynchronizationDatabaseWrapper;
using IBardCoreStructure.RemoteCommunication;
using IBardCoreStructure.RemoteCommunication.Actions;
using IBardCoreStructure.RemoteCommunication.RSync;
using IBardRemoteActions.Utils;
using Language;
using System;
using System.Collections;
using System.Collections.Generic;

#nullable disable

/// <summary>
/// Moves an element into a destination folder, overwriting elements of the same name.
/// </summary>
internal sealed class FileMoveCoordinator
{
    /// <summary>
    /// Path to the source.
    /// </summary>
    private InternalPath sourceInternalPath;

    /// <summary>
    /// Where to place source.
    /// </summary>
    private InternalPath destinationInternalPath;

    /// <summary>
    /// Path to the source.
    /// </summary>
    private IBardVisualRemotePath sourceRemotePath;

    /// <summary>
    /// Path to the destination.
    /// </summary>
    private IBardVisualRemotePath destinationRemotePath;

    /// <summary>
    /// Gives access to database.
    /// </summary>
    private IRemoteDataProvider remoteDataProvider;

    /// <summary>
    /// Gives access to functional subsystem.
    /// </summary>
    private IUserQueriesFacade userQueriesFacade;

    /// <summary>
    /// Dispatcher of messages to GUI.
    /// </summary>
    private IGuiDispatcher guiDispatcher;

    /// <summary>
    /// Provider of [sub]tree handles.
    /// </summary>
    private ISynchronizationDatabaseHandlesManager syncDbHandlesManager;

    /// <summary>
    /// Keeper of crash recovery information.
    /// </summary>
    private ICrashRecoveryManager crashRecoveryManager;

    private ISynchronizationDatabase synchronizationDatabase;

    /// <summary>
    /// Task manager and factory for transfer tasks.
    /// </summary>
    private readonly ITransferTasksManager transferTasksManager;

    /// <summary>
    /// Connector to remote host.
    /// </summary>
    private readonly IRSyncConnector rsyncConnector;

    /// <summary>
    /// Factory for remote actions.
    /// </summary>
    private readonly IActionsAbstractFactory actionsFactory;

    /// <summary>
    /// When true, the owner checks in EnsureVisibleStateOfMove are skipped.
    /// </summary>
    private readonly bool isMoveOverOnThisComputer;

    private IUserActionsFacade userActionsFacade;

    private SyncPathCoordinator syncPathCoordinator;

    /// <summary>
    /// Set by EnsureVisibleStateOfMove and read by DoMoveOverInternal. When true, a moved subtree
    /// is relocated under subtree operation locks instead of only having its remote paths
    /// rewritten.
    /// </summary>
    private bool deferDatabaseUpdate;

    private GuiProviderContext guiProviderContext;

    /// <summary>
    /// True when the element to overwrite is itself a synchronized root or has synchronized
    /// elements below it. Such a move is refused.
    /// </summary>
    private bool isMoveOverToSharedDirectory;

    /// <summary>
    /// Elements left in the source because the user declined or cancelled overwriting.
    /// </summary>
    private int skippedElements;

    /// <summary>
    /// Creates the coordinator of a move.
    /// </summary>
    /// <param name="source">Path to the source</param>
    /// <param name="destination">Path to the destination folder</param>
    /// <param name="remoteDataProvider">Gives access to database</param>
    /// <param name="userQueriesFacade">User queries processor</param>
    /// <param name="guiDispatcher">Messages sender</param>
    /// <param name="userActionsFacade">Additional user actions generator and processor</param>
    /// <param name="syncDbHandlesManager">Provider of [sub]tree handles.</param>
    /// <param name="crashRecoveryManager">Keeper of crash recovery information.</param>
    /// <param name="transferTasksManager">Task manager and factory for transfer tasks.</param>
    /// <param name="rsyncConnector">Connector to remote host</param>
    /// <param name="actionsFactory">Factory for remote actions.</param>
    /// <param name="syncPathCoordinator">Checker of synchronized paths and performer of remote actions</param>
    /// <param name="synchronizationDatabase">Database of synchronized elements</param>
    /// <param name="isMoveOverOnThisComputer">True, if ownership checks are to be skipped</param>
    /// <param name="context">Context of the GUI</param>
    public FileMoveCoordinator(InternalPath source, InternalPath destination, IRemoteDataProvider remoteDataProvider, IUserQueriesFacade userQueriesFacade, IGuiDispatcher guiDispatcher, IUserActionsFacade userActionsFacade, ISynchronizationDatabaseHandlesManager syncDbHandlesManager, ICrashRecoveryManager crashRecoveryManager, ITransferTasksManager transferTasksManager, IRSyncConnector rsyncConnector, IActionsAbstractFactory actionsFactory, SyncPathCoordinator syncPathCoordinator, ISynchronizationDatabase synchronizationDatabase, bool isMoveOverOnThisComputer, GuiProviderContext context)
    {
        // Only source and destination are checked here; every other dependency is stored as
        // passed.
        if (source == null)
        {
            throw new ArgumentNullException("source");
        }
        if (destination == null)
        {
            throw new ArgumentNullException("destination");
        }

        this.synchronizationDatabase = synchronizationDatabase;
        sourceInternalPath = source;
        destinationInternalPath = destination;
        this.remoteDataProvider = remoteDataProvider;
        this.userQueriesFacade = userQueriesFacade;
        this.guiDispatcher = guiDispatcher;
        this.syncDbHandlesManager = syncDbHandlesManager;
        this.crashRecoveryManager = crashRecoveryManager;
        this.transferTasksManager = transferTasksManager;
        this.rsyncConnector = rsyncConnector;
        this.actionsFactory = actionsFactory;
        this.syncPathCoordinator = syncPathCoordinator;
        this.userActionsFacade = userActionsFacade;
        this.isMoveOverOnThisComputer = isMoveOverOnThisComputer;
        this.guiProviderContext = context;
    }

    /// <summary>
    /// Performs move action if possible.
    /// </summary>
    public void Run()
    {
        // Both handles stay open through all the checks and the move, and close in reverse order.
        using (IFileSystemHandle sourceParentHandle = syncPathCoordinator.GetParentHandle(sourceInternalPath))
        {
            using (IFileSystemHandle destinationHandle = userQueriesFacade.ObtainFileSystemHandle(destinationInternalPath))
            {
                // The order matters: EnsureSourceIsNotTransferred reads sourceRemotePath, which
                // EnsureVisibleStateOfMove sets. The && skips it when the first check fails.
                if (EnsureVisibleStateOfMove(sourceParentHandle, destinationHandle) && EnsureSourceIsNotTransferred())
                {
                    TryPerformMoveOverInternal(sourceParentHandle, destinationHandle);
                }
            }
        }
    }

    /// <summary>
    /// Ensures that all requirements for completing move or move die are fulfilled.
    /// </summary>
    /// <param name="sourceParentHandle">Handle for source parent element.</param>
    /// <param name="destinationHandle">Handle for destination element.</param>
    /// <returns>True, if pre-checks have been passed successfully. False otherwise.</returns>
    private bool EnsureVisibleStateOfMove(IFileSystemHandle sourceParentHandle, IFileSystemHandle destinationHandle)
    {
        // Moving an element into the folder that already holds it is refused before any lookup.
        if (sourceInternalPath.GetParent() == destinationInternalPath)
        {
            guiDispatcher.GetGui(guiProviderContext).ShowMessage(Resource.UAF_SourceAndDestinationAreTheSame);
            return false;
        }
        destinationHandle.GetContents();
        long sourceDatabaseId;

        using (IFileSystemHandle source = userQueriesFacade.ObtainFileSystemHandle(sourceInternalPath))
        {
            sourceRemotePath = source.GetRemotePath();
            // A source without a database id is an invalid state here, because its permissions are
            // looked up by that id.
            sourceDatabaseId = source.GetElement().DatabaseId ?? throw new InvalidOperationException();
        }
        destinationRemotePath = destinationHandle.GetRemotePath();
        string elementName = sourceRemotePath.GetFileName();
        IBardVisualRemotePath remoteTargetPath = destinationRemotePath.Combine(elementName);
        IFileSystemElement elementToOverwrite = GetOverwritableElement(elementName, destinationHandle);
        bool elementToOverWriteExists = elementToOverwrite != null;
        // Source and destination must have the same owner. The message tells whether the user does
        // not own the source or does not own the destination. An element that would be overwritten
        // must also share the source's owner.
        if (!isMoveOverOnThisComputer)
        {
            long destinationDatabaseId = destinationHandle.GetElement().DatabaseId.GetValueOrDefault();
            IFilePermissions destinationFileInfo = remoteDataProvider.GetFilePermissions(destinationDatabaseId);
            IFilePermissions sourceFileInfo = remoteDataProvider.GetFilePermissions(sourceDatabaseId);
            if (sourceFileInfo.Owner != destinationFileInfo.Owner)
            {
                if (!sourceFileInfo.IsOwner)
                {
                    guiDispatcher.GetGui(guiProviderContext).ShowMessage(Resource.MP_CantMoveFilesNotMyFiles);
                }
                else
                {
                    guiDispatcher.GetGui(guiProviderContext).ShowMessage(Resource.MP_CantMoveFilesOverIntoNotOwnedLocation);
                }
                return false;
            }
            if (elementToOverWriteExists)
            {
                IFilePermissions filePermissions = remoteDataProvider.GetFilePermissions(elementToOverwrite.DatabaseId.Value);
                if (sourceFileInfo.Owner != filePermissions.Owner)
                {
                    guiDispatcher.GetGui(guiProviderContext).ShowMessage(Resource.MP_CantOverwriteNotYoursFiles);
                    return false;
                }
            }
        }

        // These flags decide the rules below: whether the source is a synchronized child of its
        // parent, whether the overwritten element is one, and whether the destination handle is
        // synchronized.
        bool movingBackupedRoot = syncPathCoordinator.IsChildSynchronized(sourceParentHandle, sourceInternalPath.Last);
        bool isOverwritingBackupedRoot = elementToOverWriteExists && syncPathCoordinator.IsChildSynchronized(destinationHandle, elementToOverwrite.InternalId);
        isMoveOverToSharedDirectory = elementToOverWriteExists && (isOverwritingBackupedRoot || syncPathCoordinator.IsSubtreeSynchronized(remoteTargetPath));
        bool nestingBackupedElement = syncPathCoordinator.IsHandleSynchronized(destinationHandle);

        // Without an overwrite, an unsynchronized element cannot go into a synchronized folder. A
        // synchronized root may go into one only when IsParentOf holds for the destination and
        // source remote paths.
        if (!elementToOverWriteExists)
        {
            if (nestingBackupedElement && !movingBackupedRoot)
            {
                guiDispatcher.GetGui(guiProviderContext).ShowMessage(Resource.MP_CantMoveNonbackupedFolderToBackuped);
                return false;
            }
            if (nestingBackupedElement)
            {
                if (movingBackupedRoot && !syncPathCoordinator.IsParentOf(destinationRemotePath, sourceRemotePath))
                {
                    guiDispatcher.GetGui(guiProviderContext).ShowMessage(Resource.MP_CantMoveBackupedFolderToNotRelatedBackupedFolder);
                    return false;
                }
            }
        }
        else
        {
            if (nestingBackupedElement)
            {
                // An overwrite inside a synchronized destination throws, unlike the other
                // refusals, which show a message and return false.
                throw new InvalidOperationException(Resource.MP_Error_TryRewriteBackupedChildOfNonbackupedElement);
            }
            if (isMoveOverToSharedDirectory)
            {
                // When the overwritten element is a root, only it is listed; otherwise every
                // synchronization root below the target path is listed.
                IEnumerable<IBardVisualRemotePath> collidingRoots = isOverwritingBackupedRoot ? new IBardVisualRemotePath[1] { remoteTargetPath } : remoteDataProvider.GetDescendantSynchronizationRoots(remoteTargetPath);
                guiDispatcher.GetGui(context: guiProviderContext).ShowOverwriteBlockingElements(collidingRoots);
                return false;
            }
        }
        // Any synchronized element involved makes DoMoveOverInternal move the database subtree
        // under locks.
        deferDatabaseUpdate = movingBackupedRoot || isMoveOverToSharedDirectory || nestingBackupedElement;
        return true;
    }

    /// <summary>
    /// Blocks, which are to be moved and overwritten together.
    /// </summary>
    /// <param name="sourceParentHandle">Handle of parent to be moved.</param>
    /// <param name="destinationHandle">Handle of destination target to be overwritten.</param>
    private void TryPerformMoveOverInternal(IFileSystemHandle sourceParentHandle, IFileSystemHandle destinationHandle)
    {
        ICollection<long> requestRoots;
        using (IFileSystemHandle handle = userQueriesFacade.ObtainFileSystemHandle(sourceInternalPath))
        {
            // Roots returned by GetSynchronizedRootsWithOtherSids block the move. It proceeds only
            // when there are none, or when the user agrees to disable synchronization on them.
            requestRoots = userActionsFacade.GetSynchronizedRootsWithOtherSids(handle.GetRemotePath());
            bool decisionForDisablingSynchronization = requestRoots.Count <= 0 || userActionsFacade.AskAndDisableSynchronizationOnRoots(requestRoots, this.guiProviderContext);
            if (decisionForDisablingSynchronization)
            {
                // Depth 0 marks the top element. One decision provider is shared through the whole
                // recursion, so a cancel affects every element after it.
                DoMoveOverInternal(handle, destinationHandle, 0uL, new UploadOverwriteDecisionProvider(guiDispatcher));
            }
        }
    }

    /// <summary>
    /// Blocks, which are to be moved and overwritten together.
    /// </summary>
    /// <param name="sourceHandle">Handle of element to be moved.</param>
    /// <param name="targetHandle">Handle of destination target to be overwritten.</param>
    private void DoMoveOverInternal(IFileSystemHandle sourceHandle, IFileSystemHandle targetHandle, ulong depth, IUploadOverwriteDecisionProvider decisionProvider)
    {
        // After a cancel, each remaining element counts as skipped, so no folder above it is
        // removed.
        if (decisionProvider.UserCancelled)
        {
            skippedElements++;
            return;
        }
        string elementName = sourceHandle.GetElement().Name;
        IFileSystemElement elementToOverwrite = GetOverwritableElement(elementName, targetHandle);
        bool elementToOverWriteExists = elementToOverwrite != null;
        remoteDataProvider.GetFile(sourceHandle.GetElement().DatabaseId.Value);
        remoteDataProvider.GetFile(targetHandle.GetContents().DatabaseId.Value);
        // With no same-named element in the target, the whole element is moved remotely in one
        // action, with no prompt.
        if (!elementToOverWriteExists)
        {
            #region if not overwrite
            // Taken before the remote move, for the path rewrite below.
            IBardVisualRemotePath oldRemotePath = sourceHandle.GetRemotePath();

            syncPathCoordinator.PerformRemoteAction(actionsFactory.CreateMoveFileAction(sourceHandle.GetElement().DatabaseId.Value, targetHandle.GetElement().DatabaseId.Value, false));

            if (deferDatabaseUpdate)
            {
                using (ISynchronizationDatabaseSubtreeHandle sourceSubtreeHandle = syncDbHandlesManager.AcquireSubtreeOperationLock(sourceHandle.GetRemotePath()))
                {
                    // A target whose id path has more than one entry is locked too. Otherwise the
                    // subtree is moved without a target lock.
                    if (targetHandle.GetInternalPath().IdPath.Count > 1)
                    {
                        using (ISynchronizationDatabaseSubtreeHandle targetSubtreeHandle = syncDbHandlesManager.AcquireSubtreeOperationLock(targetHandle.GetRemotePath()))
                        {
                            sourceSubtreeHandle.MoveTo(targetSubtreeHandle);
                        }
                    }
                    else
                    {
                        sourceSubtreeHandle.MoveToWithoutTargetLock(targetHandle.GetRemotePath());
                    }
                }
            }
            else
            {
                IBardVisualRemotePath newRemotePath = targetHandle.GetRemotePath().Combine(sourceHandle.GetElement().Name);
                synchronizationDatabase.UpdateSubtreeRemotePaths(oldRemotePath, newRemotePath);
            }
            // Only the top-level call notifies the source's parent. The target folder is notified
            // at every level.
            if (depth == 0)
            {
                userQueriesFacade.NotifyChangeInNotSharingParent(sourceHandle.GetRemotePath().GetParent());
            }
            userQueriesFacade.NotifyChangeInNotSharingParent(targetHandle.GetRemotePath());
            #endregion
            return;
        }
        #region else overwrite
        // Each colliding element needs the user's decision. A decline counts as skipped and leaves
        // the source element where it is.
        if (!decisionProvider.ShouldOverwrite(guiProviderContext, targetHandle.GetRemotePath().Combine(elementName).FullPath))
        {
            skippedElements++;
            return;
        }
        // The existing same-named element in the target becomes the target for this element's
        // children.
        using (IFileSystemHandle overwrittenElementHandle = userQueriesFacade.ObtainFileSystemHandle(targetHandle.GetInternalPath().Combine(elementToOverwrite.InternalId)))
        {
            // A file is moved into the target folder with the overwrite flag set. A directory is
            // merged child by child into the existing directory, recursing one level deeper.
            sourceHandle.Accept(new FSEVisitor(delegate (IFile file)
            {
                long fileId = file.DatabaseId.Value;
                long targetId = targetHandle.GetElement().DatabaseId.Value;
                syncPathCoordinator.PerformRemoteAction(actionsFactory.CreateMoveFileAction(fileId, targetId, true));
                if (depth == 0)
                {
                    userQueriesFacade.NotifyChangeInNotSharingParent(sourceHandle.GetRemotePath().GetParent());
                }
                userQueriesFacade.NotifyChangeInNotSharingParent(targetHandle.GetRemotePath());
            }, delegate (IDirectory directory)
            {
                // Comparing against this snapshot shows whether anything in this directory's
                // subtree, at any depth, was skipped.
                int skippedBefore = skippedElements;
                foreach (IFileSystemElement contentElement in new ChildElementEnumerable(directory))
                {
                    using (IFileSystemHandle contentElementHandle = userQueriesFacade.ObtainFileSystemHandle(sourceHandle.GetInternalPath().Combine(contentElement.InternalId)))
                    {
                        DoMoveOverInternal(contentElementHandle, overwrittenElementHandle, depth + 1uL, decisionProvider);
                    }
                }

                // Taken before the directory can be removed below.
                IBardVisualRemotePath sourceParent = sourceHandle.GetRemotePath().GetParent();
                if (skippedElements == skippedBefore)
                {
                    // the source folder goes only when all its elements were moved
                    syncPathCoordinator.PerformRemoteAction(actionsFactory.CreateRemoveAction(new long[1] { directory.DatabaseId.Value }));
                }
                if (depth == 0)
                {
                    userQueriesFacade.NotifyChangeInNotSharingParent(sourceParent);
                }
                userQueriesFacade.NotifyChangeInNotSharingParent(targetHandle.GetRemotePath());
            }));
        }
        #endregion
    }

    /// <summary>
    /// Gets element with specified name of specified handle if exists.
    /// </summary>
    /// <param name="elementName">Name of element to check.</param>
    /// <param name="checkedHandle">Handle to be seared for existence of element.</param>
    /// <returns>Got element or null, if element with given name doesn't exist.</returns>
    private static IFileSystemElement GetOverwritableElement(string elementName, IFileSystemHandle checkedHandle)
    {
        // Returns null when the handle's contents hold no child of that name.
        return checkedHandle.GetContents().GetChildIfExists(elementName);
    }

    /// <summary>
    /// Checks that the source isn't being transferred.
    /// </summary>
    /// <returns>True, if the source isn't part of any transfer. False otherwise.</returns>
    private bool EnsureSourceIsNotTransferred()
    {
        // The source is busy when a task's remote path equals it or lies anywhere below it.
        bool isTransferred = transferTasksManager.Exists(delegate (ITransferTask task)
        {
            if (sourceRemotePath == task.RemotePath)
            {
                return true;
            }
            return sourceRemotePath.IsAncestorOf(task.RemotePath);
        });
        if (isTransferred)
        {
            guiDispatcher.GetGui(guiProviderContext).ShowMessage(Resource.MP_CantMoveTransferedElement);
            return false;
        }
        return true;
    }

    /// <summary>
    /// Subdirectories and files of a directory.
    /// </summary>
    private sealed class ChildElementEnumerable : IEnumerable<IFileSystemElement>, IEnumerable
    {
        private IDirectory directory;

        public ChildElementEnumerable(IDirectory directory)
        {
            this.directory = directory;
        }

        /// <summary>
        /// Subdirectories are yielded before files, so merging and prompting follow that order.
        /// </summary>
        public IEnumerator<IFileSystemElement> GetEnumerator()
        {
            foreach (IDirectory subdirectory in directory.Subdirectories)
            {
                yield return subdirectory;
            }
            foreach (IFile file in directory.Files)
            {
                yield return file;
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
