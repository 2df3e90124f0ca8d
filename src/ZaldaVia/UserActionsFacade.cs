/*
 * Carries out user-requested operations on remote storage and keeps the local synchronization
 * state in step with them. It handles uploads and restores as queued transfer tasks, deletes,
 * renames and moves, folder creation, version control, sharing, chunked file reads, and profile,
 * avatar, logo and notification calls that are passed straight through. Most remote changes follow
 * one pattern: obtain a file-system handle through the queries facade, lock the affected subtree
 * in the synchronization database, register crash-recovery info, perform the remote action through
 * the RSync connector, and remove the recovery record once the action succeeds. Messages and
 * dialogs go through the GUI chosen by the caller's GuiProviderContext. The only mutable shared
 * state is the table of open chunk-transfer sessions, which is always accessed under a lock.
 * InitChunkTransfer must run before GetFileChunk and ChunkTransferEnded for the same transfer id.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using IBardCommon;
using IBardCommon.Paths;
using IBardCommon.Paths.LocalPaths;
using IBardCore;
using IBardCore.Utils;
using IBardCoreStructure;
using IBardCoreStructure.CrashRecovery;
using IBardCoreStructure.FunctionalSubsystems;
using IBardCoreStructure.FunctionalSubsystems.CachedFileSystem;
using IBardCoreStructure.FunctionalSubsystems.CachedFileSystem.Exceptions;
using IBardCoreStructure.FunctionalSubsystems.Crypt;
using IBardCoreStructure.FunctionalSubsystems.LocalDBManagement;
using IBardCoreStructure.FunctionalSubsystems.WorkingCopies;
using IBardCoreStructure.FunctionalSubsystems.Reporting;
using IBardCoreStructure.FunctionalSubsystems.TransferTasksManagement;
using IBardCoreStructure.HighLevelLogic;
using IBardCoreStructure.HighLevelLogic.BGSynchronizationManagement;
using IBardCoreStructure.HighLevelLogic.Exceptions;
using IBardCoreStructure.HighLevelLogic.GUI;
using IBardCoreStructure.HighLevelLogic.SynchronizationDatabaseWrapper;
using IBardCoreStructure.RemoteCommunication;
using IBardCoreStructure.RemoteCommunication.Actions;
using IBardCoreStructure.RemoteCommunication.Actions.Share;
using IBardCoreStructure.RemoteCommunication.Actions.Upload;
using IBardCoreStructure.RemoteCommunication.Exceptions.RSyncExceptions;
using IBardCoreStructure.RemoteCommunication.RSync;
using IBardRemoteActions.EventServer;
using IBardRemoteActions.Utils;
using IBardCoreStructure.RemoteCommunication.CSM;
using IBardCoreStructure.RemoteCommunication.Exceptions;
using IBardCoreStructure.FunctionalSubsystems.Exceptions;
using Language;
using Utils;

namespace ZaldaVia
{
    /// <summary>
    /// Deriving from MarshalByRefObject means callers in another application domain receive a proxy
    /// and call this instance by reference rather than a serialized copy.
    /// </summary>
    public class UserActionsFacade : MarshalByRefObject, IUserActionsFacade
    {
        private readonly IGuiDispatcher guiProvider;
        private readonly ICrashRecoveryManager crashRecovery;
        private readonly IRemoteDataProvider webServices;
        private readonly IStaticDataProvider staticDataProvider;
        private readonly SpringApiClient springApiClient;
        private readonly IUserQueriesFacade userQueriesFacade;
        /// <summary>
        /// Built by the constructor rather than injected, from the same web services, handle
        /// manager, queries facade and RSync connector this class holds, so both objects work on
        /// one set of collaborators.
        /// </summary>
        private readonly SyncPathCoordinator synchronizationHelper;
        private readonly IRSyncConnector rSync;
        private readonly IActionsAbstractFactory actionsFactory;
        private readonly ITransferTasksManager transferTasks;
        private readonly ITransferTasksFactory taskFactory;
        private readonly IUploadTasksStatistics uploadStatistics;
        private readonly ISynchronizationDatabaseHandlesManager synchronizationDatabaseHandlesManager;
        private readonly ISynchronizationDatabase synchronizationDatabase;
        private readonly ISynchronizationManager backgroundSynchManager;
        private readonly IStreamDecoratorProviderFactory streamDecoratorProviderFactory;
        private readonly IBardFilesExecutionManager executionManager;
        /// <summary>
        /// Supplies the IsAdmin flag passed to every FileMoveCoordinator and is returned unchanged
        /// by GetLogOnReturnInformation.
        /// </summary>
        private readonly LogOnReturnInformation logOnInfo;
        private readonly ISourceAccessManager accessManager;
        private readonly ILoggedUserContext loggedUserContext;
        /// <summary>
        /// Open chunk-read sessions keyed by the caller-chosen transfer id. Every read or write
        /// happens inside lock(transferSessions), and ExecuteAssertedByTokenAction disposes and
        /// removes a session when any operation on its id fails.
        /// </summary>
        private readonly Dictionary<uint, IGetFileChunkRSyncSession> transferSessions = new Dictionary<uint, IGetFileChunkRSyncSession>();

        /// <summary>
        /// Only stores the dependencies and builds the SyncPathCoordinator. No remote or database
        /// call happens here, so construction cannot fail on connectivity.
        /// </summary>
        public UserActionsFacade(IGuiDispatcher guiProvider, ICrashRecoveryManager crashRecovery, ISynchronizationDatabaseHandlesManager synchronizationDatabaseHandlesManager, ISynchronizationDatabase synchronizationDatabase, IRSyncConnector rsyncConnector, ITransferTasksManager transferTasks, IUploadTasksStatistics statistics, IUserQueriesFacade userQueriesFacade, ITransferTasksFactory tasksFactory, IActionsAbstractFactory actionsFactory, IRemoteDataProvider webServices, IStaticDataProvider staticDataProvider, SpringApiClient springApiClient, ISynchronizationManager backgroundSynchManager, IBardFilesExecutionManager executionManager, IStreamDecoratorProviderFactory streamDecoratorProviderFactory, LogOnReturnInformation logOnInfo, ISourceAccessManager accessManager, ILoggedUserContext loggedUserContext)
        {
            this.guiProvider = guiProvider;
            this.crashRecovery = crashRecovery;
            this.synchronizationDatabaseHandlesManager = synchronizationDatabaseHandlesManager;
            this.rSync = rsyncConnector;
            this.transferTasks = transferTasks;
            this.userQueriesFacade = userQueriesFacade;
            this.backgroundSynchManager = backgroundSynchManager;
            this.uploadStatistics = statistics;
            this.accessManager = accessManager;
            this.loggedUserContext = loggedUserContext;
            this.synchronizationHelper = new SyncPathCoordinator(webServices, synchronizationDatabaseHandlesManager, userQueriesFacade, rsyncConnector);

            this.taskFactory = tasksFactory;
            this.webServices = webServices;
            this.staticDataProvider = staticDataProvider;
            this.springApiClient = springApiClient;

            this.actionsFactory = actionsFactory;
            this.synchronizationDatabase = synchronizationDatabase;
            this.executionManager = executionManager;
            this.streamDecoratorProviderFactory = streamDecoratorProviderFactory;
            this.logOnInfo = logOnInfo;
        }

        /// <summary>
        /// Called once for each local element found by the walk. It receives the element's info,
        /// the remote folder the element belongs in (not the element's own remote path), and the
        /// connection used for the walk.
        /// </summary>
        private delegate void ElementVisitor(IFSInfo localInfo, IBardVisualRemotePath currentRemotePath, ISourceConnection db);
        /// <summary>
        /// Pre-order walk of a local tree. A file is visited once with remotePath. A directory is
        /// visited first with remotePath, then each direct file with remotePath plus the
        /// directory's name, and then the walk recurses into each subdirectory. Example: local a
        /// containing x.txt and subfolder b with y.txt, target /R, gives the visits a→/R,
        /// x.txt→/R/a, b→/R/a, y.txt→/R/a/b. Any status other than File or Directory visits
        /// nothing.
        /// </summary>
        private void PathDownwardTravelDelegateDivingDirectories(IBardLocalPath localPath, IBardVisualRemotePath remotePath, ISourceConnection db, ElementVisitor action)
        {
                LocalElementStatus localElementStatus = db.GetStatus(localPath);
                IFSInfo localInfo = db.GetInfo(localPath);
                if (localElementStatus == LocalElementStatus.File)
                {
                    action(localInfo, remotePath, db);
                }
                else if (localElementStatus == LocalElementStatus.Directory)
                {
                    // The cast relies on GetInfo returning directory info whenever GetStatus
                    // reported Directory.
                    IFSDirectoryInfo di = (IFSDirectoryInfo)localInfo;
                    // The folder is visited before its contents, so with the visitor in
                    // CopyToCymeVel the folder's upload task is queued ahead of the tasks for its
                    // children.
                    action(localInfo, remotePath, db);
                    IBardVisualRemotePath thisDirPath = remotePath.Combine(di.Name);
                    IFSInfo[] files = di.GetFiles();
                    foreach (IFSInfo ifsInfo in files)
                    {
                        action(ifsInfo, thisDirPath, db);
                    }
                    IFSDirectoryInfo[] directories = di.GetDirectories();
                    foreach (IFSDirectoryInfo ifsDirectoryInfo in directories)
                    {
                        // The child's local path is rebuilt from the parent's path and the
                        // subdirectory name, so the recursive call re-reads status and info
                        // through the same connection.
                        this.PathDownwardTravelDelegateDivingDirectories(localPath.Combine(ifsDirectoryInfo.Name), thisDirPath, db, action);
                    }
                }
        }

        /// <summary>
        /// Uploads several local roots into one remote folder, one source at a time, each under its
        /// own file name. A single overwrite-decision provider is created when none is given and
        /// shared by every source. The processing bar stays up for the whole batch and is disposed
        /// in the finally block.
        /// </summary>
        public ICollection<IUploadTransferTask> CopyToCymeVel(IBardVisualRemotePath targetPath, IEnumerable<IBardLocalPath> sourceLocalPaths, AddItemEffect effect, RemoteFileDescription remoteFileDescription, bool forceVSS, GuiProviderContext guiCtx, IUploadOverwriteDecisionProvider uploadOverwrite = null)
        {
            if (uploadOverwrite == null)
            {
                uploadOverwrite = new UploadOverwriteDecisionProvider(this.guiProvider);
            }

            ICollection<IUploadTransferTask> ret = new List<IUploadTransferTask>();
            ICollection<IUploadTransferTask> tasksToAdd;

            // This batch token is checked before each source. Once it becomes invalid, the method
            // returns a fresh empty list instead of the tasks collected so far. Tasks already
            // queued by earlier sources are not withdrawn here.
            using (ITransferToken transferToken = transferTasks.GetUploadToken())
            {
                IDisposable barKeeper = IBardCore.Utils.General.ProcessingBarGuiKeeper(this.guiProvider.GetGui(guiCtx));
                try
                {
                    foreach (IBardLocalPath path in sourceLocalPaths)
                    {
                        if (!transferToken.IsValid)
                        {
                            return new List<IUploadTransferTask>();
                        }
                        // Delegates to the single-source overload, which takes its own upload
                        // token and transfer group for each source.
                        tasksToAdd = CopyToCymeVel(targetPath, path, path.GetFileName(), effect, remoteFileDescription, forceVSS, guiCtx, uploadOverwrite);
                        foreach (IUploadTransferTask uploadTask in tasksToAdd)
                        {
                            ret.Add(uploadTask);
                        }
                    }
                    return ret;
                }
                finally
                {
                    if (barKeeper != null)
                    {
                        barKeeper.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Validates the target folder, then walks the local source and creates one upload task per
        /// file and per folder. Every task is queued immediately and returned. Each failed check
        /// shows a GUI message and returns an empty list before any task is created. The remoteName
        /// argument renames only the top-level element. Descendants keep their local names.
        /// </summary>
        public ICollection<IUploadTransferTask> CopyToCymeVel(IBardVisualRemotePath targetFolder, IBardLocalPath sourceLocalPath, string remoteName, AddItemEffect addItemEffect, RemoteFileDescription remoteFileDescription, bool forceVSS, GuiProviderContext guiCtx, IUploadOverwriteDecisionProvider uploadOverwriteProvider = null)
        {
            if (uploadOverwriteProvider == null)
            {
                uploadOverwriteProvider = new UploadOverwriteDecisionProvider(this.guiProvider);
            }
            // The connection is opened on the source path. The transfer group built from it
            // supplies the SourceConnection used for the walk and the GuiContext used for every
            // message below.
            var db = accessManager.CreateConnection(sourceLocalPath);
            var gr = uploadStatistics.CreateTransferGroup(db, guiCtx);
            using (ITransferToken transferToken = this.transferTasks.GetUploadToken())
            {
                using (IFileSystemHandle targetHandle = userQueriesFacade.ObtainFileSystemHandle(targetFolder))
                {
                    // Check target folder
                    IFileSystemElement targetElement = targetHandle.GetElement();
                    IBardVisualRemotePath targetRemotePath = targetHandle.GetRemotePath();

                    // A file or any other non-directory target is rejected, because uploads only
                    // go into folders.
                    if (!(targetElement is IDirectory))
                    {
                        this.guiProvider.GetGui(gr.GuiContext).ShowMessage(Resource.UAF_WrongCopyTarget);
                        return new List<IUploadTransferTask>();
                    }

                    // Virtual elements cannot be written, so even a writable-looking virtual
                    // folder is refused here.
                    if (targetElement.IsVirtualElement)
                    {
                        this.guiProvider.GetGui(gr.GuiContext).ShowMessage(Resource.VD_WriteOperationDenied);
                        return new List<IUploadTransferTask>();
                    }

                    TwoWayStatus targetSynStatus = this.userQueriesFacade.GetTwoWayStatus(targetFolder);
                    // A synchronized target is refused only while its two-way status is OFF. A
                    // synchronized folder with two-way sync on accepts uploads.
                    if (targetElement.IsSynchronized && targetSynStatus == TwoWayStatus.OFF)
                    {
                        this.guiProvider.GetGui(gr.GuiContext).ShowMessage(Resource.UAF_CopyAttemptToSynchronizedDir);
                        return new List<IUploadTransferTask>();
                    }

                    if (!targetElement.HasWritePrivilege)
                    {
                        this.guiProvider.GetGui(gr.GuiContext).ShowMessage(Resource.TT_NoWritePrivilage);
                        return new List<IUploadTransferTask>();
                    }
                    
                    // Client-side pathlength checking
                    IBardVisualRemotePath targetElementPath;
                    // Combine throws ArgumentException for a name it cannot build a remote path
                    // from, and that case is reported as an invalid path.
                    try
                    {
                        targetElementPath = targetRemotePath.Combine(sourceLocalPath.GetFileName());
                    }
                    catch (System.ArgumentException)
                    {
                        guiProvider.GetGui(gr.GuiContext).ShowMessage(Resource.FE_InvalidPath);
                        return new List<IUploadTransferTask>();
                    }

                    // The length check uses the source's own file name, not remoteName. A full
                    // path of 257 characters is refused and one of exactly 256 is accepted.
                    if (targetElementPath.FullPath.Length > 256)
                    {
                        guiProvider.GetGui(gr.GuiContext).ShowMessage(Resource.FE_PathTooLong);
                        return new List<IUploadTransferTask>();
                    }

                    // The tracker is touched only when addItemEffect is ShareItem. In that mode it
                    // records registered folders and still-pending file tasks.
                    TransferTaskTracker usedPaths = new TransferTaskTracker(loggedUserContext);
                    List<IUploadTransferTask> ret = new List<IUploadTransferTask>();
                    // The walk uses the transfer group's connection, not the db created above, so
                    // the statuses and infos come from the same connection the share-item handler
                    // later uses for deletes.
                    this.PathDownwardTravelDelegateDivingDirectories(sourceLocalPath, targetRemotePath, gr.SourceConnection, (localinfo, remotepath, conn) =>
                        {
                            // Once the token is invalidated, each remaining visit returns at once.
                            // The walk still runs to the end but creates and queues nothing more.
                            if (!transferToken.IsValid)
                            {
                                return;
                            }
                            // Only the starting element gets the caller's remoteName. Example:
                            // uploading C:\d\report.txt with remoteName "final.txt" creates
                            // final.txt, while files inside an uploaded folder keep their own
                            // names.
                            string effectiveRemoteName = localinfo.LocalPath == sourceLocalPath ? remoteName : localinfo.LocalPath.GetFileName();

                            IUploadTransferTask uploadTask = taskFactory.CreateUploadTask(localinfo.LocalPath, localinfo, remotepath, effectiveRemoteName, TransferAction.Upload, addItemEffect, uploadOverwriteProvider, remoteFileDescription, forceVSS, transferToken, 0, gr, DateTime.Now);

                            // In ShareItem mode, folders are only registered. Each file task gets
                            // an Updated handler that deletes the local file after a Completed
                            // upload.
                            if (addItemEffect == AddItemEffect.ShareItem)
                            {
                                if (localinfo is IFSDirectoryInfo)
                                {
                                    usedPaths.RegisterDirectory(localinfo.LocalPath.FullPath);
                                }
                                else
                                {
                                    usedPaths.EnqueueTask(uploadTask);
                                    uploadTask.Updated += (object mysender, TransferTaskUpdatedEventArgs myargs) =>
                                    {
                                        IUploadTransferTask task = (IUploadTransferTask)myargs.Task;
                                        if (myargs.Task.Status == TransferStatus.Completed)
                                        {
                                            // The delete runs only if the file still exists. A
                                            // failed delete is logged and swallowed, and the task
                                            // is removed from the tracker either way. If the file
                                            // is already gone, RemoveTask is not called.
                                            if (task.TransferGroup.SourceConnection.Exists(myargs.Task.LocalPath))
                                            {
                                                try
                                                {
                                                    task.TransferGroup.SourceConnection.Delete(myargs.Task.LocalPath);
                                                }
                                                catch (Exception ex)
                                                {
                                                    Logger.WriteException(this.loggedUserContext, ex);
                                                }
                                                usedPaths.RemoveTask(myargs.Task);
                                            }
                                        }
                                    };
                                }
                            }

                            // Tasks are queued in visit order, parent folders before their
                            // contents, and folder tasks are returned alongside file tasks.
                            this.transferTasks.AddToQueue(uploadTask);

                            ret.Add(uploadTask);
                        }
                    );
                    return ret;
                }
            }
        }

        /// <summary>
        /// Returns database ids of synchronization roots that involve this element but are not
        /// synchronized by this client. If the element itself is synchronized by someone else, the
        /// result is its parent root node id, or nothing when that lookup gives null. Otherwise,
        /// including when this client synchronizes the element, the web service lists descendant
        /// sync roots and those not synchronized by this client are returned. An empty result means
        /// nothing foreign is affected.
        /// </summary>
        public ICollection<long> GetSynchronizedRootsWithOtherSids(IBardVisualRemotePath testingElementVisualPath)
        {
            IFileSystemHandle testingDataHandle = this.userQueriesFacade.ObtainFileSystemHandle(testingElementVisualPath);

            List<long> result = new List<long>();
            if (testingDataHandle.GetElement().IsSynchronized && !this.userQueriesFacade.IsSynchronizedByMe(testingElementVisualPath))
            {
                long? parentId = this.userQueriesFacade.GetSynchronizationParentRootNode(testingDataHandle.GetElement().DatabaseId.Value);
                if (parentId != null)
                {
                    result.Add(parentId.Value);
                }
            }
            else
            {
                IEnumerable<IBardVisualRemotePath> synchronizedChildren = this.webServices.GetDescendantSynchronizationRoots(testingElementVisualPath);

                foreach (IBardVisualRemotePath child in synchronizedChildren)
                {
                    if (!this.userQueriesFacade.IsSynchronizedByMe(child))
                    {
                        using (IFileSystemHandle childHandle = this.userQueriesFacade.GetFileSystemHandle(child))
                        {
                            // DatabaseId.Value throws InvalidOperationException if a listed root
                            // has no database id.
                            result.Add(childHandle.GetElement().DatabaseId.Value);
                        }
                    }
                }
            }
            testingDataHandle.Dispose();
            return result;
        }

        /// <summary>
        /// Asks one yes/no question for the whole set. On Yes, each root gets its own remove
        /// action, tagged with this client's Sid, in its own single-action session. An exception
        /// stops the remaining roots, and the roots handled before it stay removed. Yes with an
        /// empty set returns true without any remote call. Any other answer returns false and
        /// changes nothing.
        /// </summary>
        public bool AskAndDisableSynchronizationOnRoots(IEnumerable<long> synchronizedRootNodes, GuiProviderContext guiCtx)
        {
            YesNoDialogResult disablingResult = this.guiProvider.GetGui(guiCtx).ShowYesNoDialog(Resource.MC_DisableSynchronizationRootRequiredQuestion);
            if (disablingResult == YesNoDialogResult.Yes)
            {
                foreach (long synchronizationNodeId in synchronizedRootNodes)
                {
                    IRemoteAction deleteRoot = this.actionsFactory.CreateRemoveSynchronizationRootAction(synchronizationNodeId, this.rSync.Sid);
                    using (IRemoteActionSession session = this.rSync.CreateSingleActionSession())
                    {
                        session.PerformAction(deleteRoot);
                    }
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// One element scheduled for deletion. In a new array, handle is null until it is filled,
        /// which DisposeHandlesIfNotNull relies on when filling stops early. isSyncRoot makes
        /// deletion also notify the element's parent.
        /// </summary>
        private struct ElementDeletionEntry
        {
            public IFileSystemHandle handle;
            public bool isSyncRoot;
        }

        /// <summary>
        /// Deletes entries one by one under a single processing bar. For each entry it first
        /// collects foreign synchronization roots in the subtree. If the user declines to disable
        /// them, only that entry is skipped and the loop continues. Deletion goes through
        /// RunRemoteOperation, so it runs under a subtree lock with crash-recovery registration.
        /// </summary>
        private void ProcessPathsToDeleteData(ICollection<ElementDeletionEntry> pathData, GuiProviderContext guiCtx)
        {
            using (IDisposable barKeeper = IBardCore.Utils.General.ProcessingBarGuiKeeper(this.guiProvider.GetGui(guiCtx)))
            {
                foreach (ElementDeletionEntry pathDatum in pathData)
                {
                    ICollection<long> subtreeRoots = GetSynchronizedRootsWithOtherSids(pathDatum.handle.GetRemotePath());
                    bool result = true;
                    if (subtreeRoots.Count > 0)
                    {
                        result = AskAndDisableSynchronizationOnRoots(subtreeRoots, guiCtx);
                    }

                    if (result)
                    {
                        // RemoveSubtreeHandler gets its own connector and factory references. The
                        // handle only supplies the remote path to lock and the element's database
                        // id.
                        this.RunRemoteOperation(pathDatum.handle, new RemoveSubtreeHandler(this.rSync, this.actionsFactory), guiCtx);

                        // Only entries marked as sync roots notify their parent here.
                        // DeleteFromCymeVel marks none and instead notifies its own parent once
                        // after the loop.
                        if (pathDatum.isSyncRoot)
                        {
                            Logger.WriteText(loggedUserContext, "DeleteFromCymeVel(isPermanent==true), remotePath==" + pathDatum.handle.GetElement().Name);
                            this.userQueriesFacade.NotifyChangeInNotSharingParent(pathDatum.handle.GetRemotePath().GetParent());
                            Logger.WriteText(loggedUserContext, "DeleteFromCymeVel finished with success");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Deletes selected children of one folder. With SingleFile set, each entry uses the
        /// ParentFolderIdPath itself, so that path names the file and the child ids are used only
        /// for counting. Otherwise each entry is the parent path combined with one child id.
        /// Example: parent /1/5 with children 7 and 9 gives entries /1/5/7 and /1/5/9.
        /// </summary>
        public void DeleteFromCymeVel(FolderChildrenIdsGroup idsGroup, GuiProviderContext guiCtx)
        {
            ElementDeletionEntry[] paths = new ElementDeletionEntry[idsGroup.ChildrenIds.Count];

            using (IFileSystemHandle parentHandle = this.userQueriesFacade.ObtainFileSystemHandle(idsGroup.ParentFolderIdPath))
            {
                try
                {
                    for (int i = 0; i < idsGroup.ChildrenIds.Count; ++i)
                    {
                        InternalPath internalPath = idsGroup.SingleFile ? idsGroup.ParentFolderIdPath : idsGroup.ParentFolderIdPath.Combine(idsGroup.ChildrenIds[i]);
                        // If one of these lookups throws, the finally block still disposes the
                        // handles already obtained. The remaining entries keep null handles and
                        // are skipped.
                        paths[i].handle = this.userQueriesFacade.ObtainFileSystemHandle(internalPath);
                        paths[i].isSyncRoot = false;
                    }

                    this.ProcessPathsToDeleteData(paths, guiCtx);
                    // After all deletions, the parent's listing is flagged as changed once. In
                    // SingleFile mode this handle refers to the file itself.
                    this.userQueriesFacade.NotifyChangeInNotSharingParent(parentHandle.GetRemotePath());
                }
                finally
                {
                    DisposeHandlesIfNotNull(paths);
                }
            }
        }

        /// <summary>
        /// Deletes one element only if its server revision still matches the given revision. The
        /// handle and a subtree lock are held for the whole operation, and the action runs through
        /// SaveCrashRecoveryInfo with the element's database id, or 0 when it has none. On a
        /// revision mismatch or an unsupported recursive delete, the recovery record is removed and
        /// the exception is rethrown. Any other exception propagates with the record still
        /// registered. Logging and the parent notification happen after the lock is released but
        /// while the handle is still open.
        /// </summary>
        public void DeleteFromCymeVelWithRevisionCheck(GuiProviderContext guiCtx, IBardVisualRemotePath remotePath, long revision)
        {
           using (IFileSystemHandle handle = this.userQueriesFacade.ObtainFileSystemHandle(remotePath))
           {
                using (ISynchronizationDatabaseSubtreeHandle subtreeHandle = this.synchronizationDatabaseHandlesManager.AcquireSubtreeOperationLock(remotePath))
                {
                    DeleteWithRevisionCheckAction deleteAction = new DeleteWithRevisionCheckAction(this.rSync, this.actionsFactory, revision);
                    ICrashRecoveryInfoHandle crHndl = this.crashRecovery.Register(deleteAction.GetCrashRecoveryInfo(subtreeHandle, guiCtx));
                    try
                    {
                        deleteAction.SaveCrashRecoveryInfo(handle.GetElement().DatabaseId.GetValueOrDefault(), subtreeHandle, crHndl);
                    }
                    catch (FileRevisionMismatchException)
                    {
                        crHndl.Remove();
                        throw;
                    }
                    catch (RecursiveDeleteNotSupportedException)
                    {
                        crHndl.Remove();
                        throw;
                    }
                    crHndl.Remove();
                }
            Logger.WriteText(loggedUserContext, "DeleteFromCymeVel(isPermanent==true), remotePath==" + handle.GetElement().Name);
            this.userQueriesFacade.NotifyChangeInNotSharingParent(remotePath.GetParent());
            Logger.WriteText(loggedUserContext, "DeleteFromCymeVel finished with success");
            }
        }

        /// <summary>
        /// ReferenceEquals tests for null without going through any overloaded equality operator on
        /// the handle type.
        /// </summary>
        private static void DisposeHandlesIfNotNull(IList<ElementDeletionEntry> paths)
        {
            foreach (ElementDeletionEntry path in paths)
            {
                if (ReferenceEquals(path.handle, null))
                {
                    continue;
                }
                path.handle.Dispose();
            }
        }

        /// <summary>
        /// Converts arbitrary items into sync-root deletion entries. The projection maps each item
        /// to its synchronized element, whose remote path is opened. Every entry is marked as a
        /// sync root, so each deletion also notifies its parent. All handles are disposed in the
        /// finally block, including when a projection or lookup throws midway.
        /// </summary>
        private void ProcessPathsToDeleteData<T>(IList<T> pathData, Func<T, ISynchronizedElement> action, GuiProviderContext guiCtx)
        {
            ElementDeletionEntry[] paths = new ElementDeletionEntry[pathData.Count];
            try
            {
                for (int i = 0; i < pathData.Count; ++i)
                {
                    ISynchronizedElement element = action(pathData[i]);
                    paths[i].handle = this.userQueriesFacade.ObtainFileSystemHandle(element.RemotePath);
                    paths[i].isSyncRoot = true;
                }
                this.ProcessPathsToDeleteData(paths, guiCtx);
            }
            finally
            {
                DisposeHandlesIfNotNull(paths);
            }
        }

        /// <summary>
        /// Convenience overload that restores one remote element through the list overload, so it
        /// gets the same validation and fallback.
        /// </summary>
        public ICollection<IDownloadTransferTask> Restore(IBardVisualRemotePath remotePath, GuiProviderContext guiCtx, IDownloadOverwriteDecisionProvider overwriteDecision = null)
        {
            return Restore(new List<IBardVisualRemotePath>() { remotePath }, guiCtx, overwriteDecision);
        }

        /// <summary>
        /// Maps a remote root to the local folder it should be restored into.
        /// </summary>
        private delegate MountedLocalPath RestorePathResolver(IBardVisualRemotePath remotePath);

        /// <summary>
        /// Restores each root next to its synchronized local location. If ElementNotFoundException
        /// escapes that attempt, the user is told to choose a target and asked once, with the first
        /// root as the prompt. All roots are then restored into the chosen folder. A cancelled
        /// choice, meaning a null path, yields an empty list. A null or empty input is rejected
        /// before anything happens.
        /// </summary>
        public ICollection<IDownloadTransferTask> Restore(IEnumerable<IBardVisualRemotePath> rootsToRestore, GuiProviderContext guiCtx, IDownloadOverwriteDecisionProvider overwriteDecision = null)
        {
            if ((rootsToRestore == null) || (!rootsToRestore.Any()))
            {
                throw new ArgumentException("Argument cannot be null or empty", "rootsToRestore");
            }

            ICollection<IDownloadTransferTask> ret = null;
            try
            {
                ret = Restore(rootsToRestore, new RestorePathResolver(this.GetLocalParentPath), guiCtx, overwriteDecision);
            }
            catch (ElementNotFoundException)
            {
                this.guiProvider.GetGui(guiCtx).ShowMessage(Resource.UAF_ChooseTargetRestorePlace);
                string confirmedTarget = this.guiProvider.GetGui(guiCtx).GetPathToRestoreTo(rootsToRestore.First());
                MountedLocalPath permanentlyConfirmedTarget = MountedLocalPath.Wrap(confirmedTarget);
                if (confirmedTarget != null)
                {
                    // The anonymous resolver ignores its argument and returns the one confirmed
                    // folder for every root.
                    ret = Restore(rootsToRestore, delegate { return permanentlyConfirmedTarget; }, guiCtx, overwriteDecision);
                }
                else
                {
                    ret = new List<IDownloadTransferTask>();
                }                
            }

            return ret;
        }

        /// <summary>
        /// When no overwrite provider is given, one default provider is created here and shared by
        /// all roots. Each root's target folder comes from the resolver, and its local name is the
        /// remote file name.
        /// </summary>
        private ICollection<IDownloadTransferTask> Restore(IEnumerable<IBardVisualRemotePath> roots, RestorePathResolver initializePath, GuiProviderContext guiCtx, IDownloadOverwriteDecisionProvider overwriteDecision)
        {
            if (overwriteDecision == null)
            {
                overwriteDecision = new DownloadOverwriteDecisionProvider(guiProvider, false);
            }
 
            ICollection<IDownloadTransferTask> ret = new List<IDownloadTransferTask>();
            ICollection<IDownloadTransferTask> tasksToAdd;
            foreach (IBardVisualRemotePath path in roots)
            {
                tasksToAdd = this.Restore(path, initializePath(path), path.GetFileName(), guiCtx, overwriteDecision);
                foreach (IDownloadTransferTask downloadTask in tasksToAdd)
                {
                    ret.Add(downloadTask);
                }
            }
            return ret;
        }

        /// <summary>
        /// Receives the remote path of the element to download, the local folder it goes into, and
        /// the element's name.
        /// </summary>
        private delegate void DownloadVisitor(IBardVisualRemotePath remotePath, IBardLocalPath localPath, string elementName);

        /// <summary>
        /// Walks the remote tree from pathToDownload and queues one download task per element,
        /// folders included. The root element is placed under targetName and descendants keep their
        /// remote names. Example: restoring /R/docs into D:\t as "docs2" queues docs→D:\t\docs2,
        /// /R/docs/a.txt→D:\t\docs2\a.txt and /R/docs/sub→D:\t\docs2\sub.
        /// </summary>
        public ICollection<IDownloadTransferTask> Restore(IBardVisualRemotePath pathToDownload, MountedLocalPath targetPath, string targetName, GuiProviderContext guiContext, IDownloadOverwriteDecisionProvider provider)
        {
            if (provider == null)
            {
                provider = new DownloadOverwriteDecisionProvider(this.guiProvider, false);
            }
            List<IDownloadTransferTask> ret = new List<IDownloadTransferTask>();

            using (IFileSystemHandle handle = this.userQueriesFacade.ObtainFileSystemHandle(pathToDownload))
            {
                RestoreElement(handle, pathToDownload, targetPath, targetName, delegate(IBardVisualRemotePath remotePath, IBardLocalPath localPath, string elementName)
                {
                    IBardLocalPath effectiveLocalPath;
                    // Only the root visit passes the same pathToDownload object. Descendant paths
                    // are newly combined, so they take the elementName branch.
                    if (remotePath == pathToDownload)
                    {
                        effectiveLocalPath = localPath.Combine(targetName);
                    }
                    else
                    {
                        effectiveLocalPath = localPath.Combine(elementName);
                    }
                    IDownloadTransferTask downloadTask = this.taskFactory.CreateDownloadTask(remotePath, effectiveLocalPath, provider, TransferAction.Download, 0, guiContext);
                    this.transferTasks.AddToQueue(downloadTask);
                    ret.Add(downloadTask);
                });
            }
            return ret;
        }

        /// <summary>
        /// Visits the root, and if it is a directory, walks its contents under localPath plus
        /// targetName. The contents must use targetName, not the element's own name, to land inside
        /// the renamed root folder the visitor created.
        /// </summary>
        private void RestoreElement(IFileSystemHandle handle, IBardVisualRemotePath path, IBardLocalPath localPath, string targetName, DownloadVisitor action)
        {
            IFileSystemElement element = handle.GetElement();
            action(path, localPath, element.Name);
            if (element is IDirectory)
            {
                IDirectory dir = handle.GetContents();
                RestoreContentsRecursively(dir, path, localPath.Combine(targetName), action);
            }
        }

        /// <summary>
        /// Visits the files of one folder, then each subfolder followed by its contents. Each
        /// subfolder opens its own handle to read its listing. The handle is disposed when that
        /// subtree is finished, so at most one handle per level of depth is open at once.
        /// </summary>
        private void RestoreContentsRecursively(IDirectory directoryContents, IBardVisualRemotePath visualPath, IBardLocalPath myLocalPath, DownloadVisitor action)
        {
            foreach (IFile file in directoryContents.Files)
            {
                action(visualPath.Combine(file.Name), myLocalPath, file.Name);
            }
            foreach (IDirectory subDirectory in directoryContents.Subdirectories)
            {
                IBardVisualRemotePath remotePath = visualPath.Combine(subDirectory.Name);
                using (IFileSystemHandle handle = this.userQueriesFacade.ObtainFileSystemHandle(remotePath))
                {
                    action(remotePath, myLocalPath, subDirectory.Name);
                    IDirectory dir = handle.GetContents();
                    this.RestoreContentsRecursively(dir, remotePath, myLocalPath.Combine(subDirectory.Name), action);
                }
            }
        }

        /// <summary>
        /// Renames a synchronized local element and its remote counterpart together. The order is:
        /// fail if a local sibling already has the new name, fail if a remote sibling does, lock
        /// the source and destination subtrees, register crash-recovery info, move locally, rename
        /// remotely, then update the synchronization database. A local move failure leaves nothing
        /// changed. A remote failure other than a lost connection moves the local element back. The
        /// locks are released in the finally block on every path.
        /// </summary>
        public void RenameWithCymeVelWithGui(IBardLocalPath localPath, string newName, GuiProviderContext guiCtx)
        {
            using (ISourceConnection db = this.accessManager.CreateConnection(localPath))
            {
                // sourcePath holds the parent folder, not the element. Example: renaming
                // C:\S\a.txt to b.txt checks for C:\S\b.txt.
                var sourcePath = localPath.GetParent();
                var targetPath = sourcePath.Combine(newName);
                if (db.Exists(targetPath))
                {
                    throw new LocalElementAlreadyExistException();
                }
                ISynchronizedElement sourceElementIfRoot = this.synchronizationDatabase.GetElementData(localPath);
                IBardVisualRemotePath sourceParentRemotePath = sourceElementIfRoot.RemotePath.GetParent();
                IBardVisualRemotePath destinationRemotePath = sourceParentRemotePath.Combine(newName);

                // The remote conflict is checked before any lock or local change, so a name clash
                // stops the rename with nothing to undo.
                this.AssureNoSuchRemoteElement(destinationRemotePath);
                using (IFileSystemHandle sourceHandle = this.userQueriesFacade.ObtainFileSystemHandle(sourceElementIfRoot.RemotePath))
                {
                    IBardVisualRemotePath sourceRemotePath = sourceHandle.GetRemotePath();
                    ISynchronizationDatabaseSubtreeHandle srcDb, dstDb;
                    this.synchronizationHelper.AcquireSubtreeLocks(
                        sourceRemotePath, sourceRemotePath.GetParent().Combine(newName),
                        out srcDb, out dstDb, loggedUserContext);
                    
                    // Recovery info is registered before the first change, so a crash between the
                    // local move and the remote rename leaves a record describing the half-done
                    // rename.
                    ICrashRecoveryInfoHandle crHndl = this.crashRecovery.Register(new RecoveryInfo.RenameRecoveryInfo(srcDb, dstDb, localPath, guiCtx));
                    try
                    {
                        IFileSystemElement element = sourceHandle.GetElement();
                        try
                        {
                            db.Move(localPath, localPath.GetParent().Combine(newName));
                        }
                        catch (System.IO.IOException ex)
                        {
                            Logger.WriteException(loggedUserContext, ex);
                            crHndl.Remove(); 
                            throw;

                        }
                        try
                        {
                            this.synchronizationHelper.PerformRemoteAction(this.actionsFactory.CreateChangeFileNameAction((long)element.DatabaseId, newName));
                        }
                        catch (IBardCoreStructure.RemoteCommunication.Exceptions.ConnectionLostException)
                        {
                            throw;
                        }
                        catch (Exception)
                        {
                            // The local move is reversed before the record is dropped, so the
                            // local and remote names match again.
                            db.Move(localPath.GetParent().Combine(newName), localPath);
                            crHndl.Remove();
                            throw;
                        }
                    
                        // The synchronization database is moved from the source subtree handle to
                        // the destination one under the new local path, only after both sides were
                        // renamed.
                        srcDb.RenameTo(dstDb, sourcePath.Combine(newName));

                        crHndl.Remove();
                    }
                    finally
                    {
                        SyncPathCoordinator.ReleaseSubtreeLocks(srcDb, dstDb);
                    }
                }
            }
        }

        /// <summary>
        /// Looks up a child with the final name in the parent's remote listing and throws
        /// RemoteElementAlreadyExistException, with the projection path, if one exists. Example:
        /// /R/a.txt exists, so checking /R/a.txt throws. The parent handle is disposed on both
        /// outcomes.
        /// </summary>
        private void AssureNoSuchRemoteElement(IBardVisualRemotePath otherRemotePath)
        {
            using (IFileSystemHandle parentHandle = this.userQueriesFacade.ObtainFileSystemHandle(otherRemotePath.GetParent()))
            {
                if (null != parentHandle.GetContents().GetChildIfExists(otherRemotePath.GetFileName()))
                {
                    throw new RemoteElementAlreadyExistException(parentHandle.GetRemotePath().Combine(otherRemotePath.GetFileName()).ProjectionPath);                    
                }
            }
        }

        /// <summary>
        /// Renames a remote element and returns false only when the user refuses to disable foreign
        /// synchronization roots. If the element is synchronized locally and the local copy exists,
        /// the user is asked to confirm, and a Yes delegates to the local-path overload, which
        /// renames both sides. A No renames nothing but still returns true. Otherwise only the
        /// remote element and the synchronization database are renamed. A non-null
        /// sourceSubtreeHandle is a lock the caller already holds: it is reused as the source and
        /// never disposed here. Every failure is logged and rethrown after its branch-specific
        /// cleanup.
        /// </summary>
        public bool RenameWithCymeVelWithGui(ISynchronizationDatabaseSubtreeHandle sourceSubtreeHandle, InternalPath internalPath, string newName, GuiProviderContext guiCtx)
        {
            ICrashRecoveryInfoHandle crHndl = null;
            using (IFileSystemHandle handle = this.userQueriesFacade.ObtainFileSystemHandle(internalPath))
            using (IFileSystemHandle parentHandle = this.userQueriesFacade.ObtainFileSystemHandle(internalPath.GetParent()))
            {
                try
                {
                    IBardVisualRemotePath oldVisualRemotePath = handle.GetRemotePath();
                    // The parent's element list is refreshed before the checks and again after the
                    // rename, so the parent handle reflects the state at each point.
                    parentHandle.Refresh(RefreshPriority.ElementsOnly);

                    // check that the name is not null or empty and is valid
                    if (string.IsNullOrEmpty(newName) || !IBardVisualRemotePath.IsRemotePathPartValid(newName))
                    {
                        // The message text is "null" when no name was passed at all.
                        throw new InvalidFolderNameException(newName ?? "null");
                    }

                    // Each character is also checked against InvalidChars and '/', so a name such
                    // as "a/b" is rejected even though it would otherwise be split into path
                    // parts.
                    for (int i = 0; i < newName.Length; ++i)
                    {
                        char c = newName[i];
                        if (IBardVisualRemotePath.InvalidChars.Contains(c) || c == '/')
                        {
                            throw new InvalidFolderNameException(newName ?? "null");
                        }
                    }

                    this.AssureNoSuchRemoteElement(oldVisualRemotePath.GetParent().Combine(newName));

                    ICollection<long> subtreeRoots = GetSynchronizedRootsWithOtherSids(oldVisualRemotePath);
                    if (subtreeRoots.Count > 0)
                    {
                        if (!AskAndDisableSynchronizationOnRoots(subtreeRoots, guiCtx))
                        {
                            return false;
                        }
                    }
                    ISynchronizedElement element = null;
                    // The default status makes an element with no synchronization record take the
                    // remote-only branch below.
                    LocalElementStatus status = LocalElementStatus.DeletedOrNonexistent;
                    if (this.synchronizationDatabase.TryGetElementData(oldVisualRemotePath, out element))
                    {
                        using (ISourceConnection conn = this.accessManager.CreateConnection(element.LocalPath))
                        {
                            status = conn.GetStatus(element.LocalPath);
                        }
                    }
                    // A record whose local file no longer exists also takes the remote-only
                    // branch, because there is nothing local to rename.
                    if (element != null && status != LocalElementStatus.DeletedOrNonexistent)
                    {
                        YesNoDialogResult shouldIDo = this.guiProvider.GetGui(guiCtx).ShowYesNoDialog(string.Format(Resource.UAF_ConfirmLocalElementRename, element.LocalPath.FullPath));
                        if (shouldIDo == YesNoDialogResult.Yes)
                        {
                            // The local-path overload acquires its own locks and recovery record.
                            // sourceSubtreeHandle is not used on this path.
                            RenameWithCymeVelWithGui(element.LocalPath, newName, guiCtx);                            
                        }
                        // Even a no is a valid answer so we do nothing
                    }
                    else
                    {
                        ISynchronizationDatabaseSubtreeHandle srcDb, dstDb;
                        // Without a caller lock, both subtree locks come from the coordinator.
                        // With one, only the destination lock is acquired here.
                        if (sourceSubtreeHandle == null)
                        {
                            this.synchronizationHelper.AcquireSubtreeLocks(
                                oldVisualRemotePath, oldVisualRemotePath.GetParent().Combine(newName),
                                out srcDb, out dstDb, loggedUserContext);
                        }
                        else
                        {
                            srcDb = sourceSubtreeHandle;
                            dstDb = this.synchronizationDatabaseHandlesManager.AcquireSubtreeOperationLock(oldVisualRemotePath.GetParent().Combine(newName));
                        }

                        try
                        {
                            // The record is registered inside the try block after the locks are
                            // held, so crHndl is null in the catch blocks if locking fails.
                            crHndl = this.crashRecovery.Register(new RecoveryInfo.RenameRecoveryInfo(srcDb, dstDb, guiCtx));

                            synchronizationHelper.PerformRemoteAction(this.actionsFactory.CreateChangeFileNameAction((long)handle.GetElement().DatabaseId, newName));
                            // The database rename follows the remote rename, so a remote failure
                            // leaves the database entries at the old path.
                            srcDb.RenameTo(dstDb);
                        }
                        finally
                        {
                            // Lock ownership decides the release. Locks taken here are both
                            // released, and with a caller lock only the destination lock acquired
                            // here is disposed.
                            if (sourceSubtreeHandle == null)
                            {
                                SyncPathCoordinator.ReleaseSubtreeLocks(srcDb, dstDb);
                            }                       
                            else if (dstDb != null)
                            {
                                dstDb.Dispose();
                            }
                        }
                        // Reached only after the remote and database renames succeeded. On
                        // exceptions the record is removed by the catch blocks below.
                        crHndl.Remove();
                    }
                    this.userQueriesFacade.NotifyChangeInNotSharingParent(parentHandle.GetRemotePath());
                    parentHandle.Refresh(RefreshPriority.ElementsOnly);
                    return true;
                }
                catch (LocalElementAlreadyExistException ex)
                {
                    Logger.WriteException(loggedUserContext, ex);
                    this.guiProvider.GetGui(guiCtx).PostBackgroundMessage(ex, CollectedError.Subsystem.Client);
                    if (crHndl != null)
                    {
                        crHndl.Remove();
                    }
                    this.userQueriesFacade.NotifyChangeInNotSharingParent(parentHandle.GetRemotePath());
                    throw;
                }
                catch (RemoteElementAlreadyExistException ex)
                {
                    Logger.WriteException(loggedUserContext, ex);
                    this.guiProvider.GetGui(guiCtx).PostBackgroundMessage(ex, CollectedError.Subsystem.Client);
                    if (crHndl != null)
                    {
                        crHndl.Remove();
                    }
                    this.userQueriesFacade.NotifyChangeInNotSharingParent(parentHandle.GetRemotePath());
                    throw;
                }
                catch (IBardCoreStructure.RemoteCommunication.Exceptions.ConnectionLostException ex)
                {
                    Logger.WriteException(loggedUserContext, ex);
                    if (crHndl != null)
                    {
                        crHndl.Remove();
                    }
                    throw;

                }
                catch (System.IO.IOException ex)
                {                    
                    System.IO.IOException accessException = new System.IO.IOException(Resource.UAF_FileAcessedByOtherProcess, ex);
                    Logger.WriteException(loggedUserContext, accessException);
                    guiProvider.GetGui(guiCtx).PostBackgroundMessage(accessException, CollectedError.Subsystem.Client);
                    userQueriesFacade.NotifyChangeInNotSharingParent(parentHandle.GetRemotePath());                    
                    throw;
                }
                catch (FileAlreadyExistsException ex)
                {
                    Logger.WriteException(loggedUserContext, ex);
                    this.guiProvider.GetGui(guiCtx).PostBackgroundMessage(ex, CollectedError.Subsystem.Client);
                    if (crHndl != null)
                    {
                        crHndl.Remove();
                    }
                    this.userQueriesFacade.NotifyChangeInNotSharingParent(parentHandle.GetRemotePath());
                    throw;
                }
                catch (Exception ex)
                {
                    Logger.WriteException(loggedUserContext, ex);
                    this.guiProvider.GetGui(guiCtx).PostBackgroundMessage(ex, CollectedError.Subsystem.Client);
                    if (crHndl != null)
                    {
                        crHndl.Remove();
                    }
                    throw;
                }
            }
        }

        /// <summary>
        /// Moves local synchronized items into a remote folder the user chooses. A null selection
        /// cancels before anything happens. Each local path is resolved to its remote element
        /// through the synchronization database, and a FileMoveCoordinator performs the move.
        /// Unlike MoveInCymeVel, no check for moving into its own subtree or current folder is made
        /// here.
        /// </summary>
        public void MoveInCymeVelWithGui(IEnumerable<string> pathArray, GuiProviderContext guiCtx)
        {
            SelectAddResponse idSelection = this.guiProvider.GetGui(guiCtx).ShowSelectFolderToMoveGui();
            if (idSelection == null)
            {
                return;
            }
            foreach (string path in pathArray)
            {
                string trimmedPath = path;
                // Strips a single trailing NUL character that may end each path string before it
                // is wrapped.
                if (path[path.Length - 1] == '\0')
                {
                    trimmedPath = path.Substring(0, path.Length - 1);
                }

                IBardLocalPath localPath = IBardLocalPath.Wrap(trimmedPath);
                IBardVisualRemotePath sourceRemotePath = this.synchronizationDatabase.GetElementData(localPath).RemotePath;
                using (IFileSystemHandle sourceHandle = this.userQueriesFacade.ObtainFileSystemHandle(sourceRemotePath))
                using (IFileSystemHandle dirHandle = this.userQueriesFacade.ObtainFileSystemHandle(IBardVisualRemotePath.Wrap(idSelection.FilePath)))
                {
                    new FileMoveCoordinator(sourceHandle.GetInternalPath(), dirHandle.GetInternalPath(), webServices, userQueriesFacade, this.guiProvider, this, this.synchronizationDatabaseHandlesManager, this.crashRecovery, this.transferTasks, this.rSync, this.actionsFactory, this.synchronizationHelper, this.synchronizationDatabase, this.logOnInfo.IsAdmin, guiCtx).Run();
                }
            }
        }

        /// <summary>
        /// True only when the element is a direct child of the directory, meaning its id path is
        /// the directory's id path plus exactly one id. Example: directory [1,5] and element
        /// [1,5,9] give true, while element [1,5,9,3] gives false because the lengths differ by
        /// two. Equals compares the boxed ids by value, which == on the ArrayList items would not.
        /// </summary>
        private bool IsAlreadyInDirectory(IFileSystemHandle elementHandle, IFileSystemHandle directoryHandle)
        {
            ArrayList directoryIds = new ArrayList(directoryHandle.GetInternalPath().IdPath);
            ArrayList elementIds = new ArrayList(elementHandle.GetInternalPath().IdPath);
            if (directoryIds.Count == elementIds.Count - 1)
            {
                for (int i = 0; i < directoryIds.Count; ++i)
                {
                    if (!directoryIds[i].Equals(elementIds[i]))
                    {
                        return false;
                    }
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// True when the directory lies strictly below the element, meaning the directory's id path
        /// is longer and begins with the element's id path. Example: element [1,5] with directory
        /// [1,5,9,2] gives true. Directory [1,5] itself gives false because it is not longer.
        /// </summary>
        private bool IsDirectoryInsideElement(IFileSystemHandle elementHandle, IFileSystemHandle directoryHandle)
        {
            ArrayList directoryIds = new ArrayList(directoryHandle.GetInternalPath().IdPath);
            ArrayList elementIds = new ArrayList(elementHandle.GetInternalPath().IdPath);
            if (directoryIds.Count > elementIds.Count)
            {
                for (int i = 0; i < elementIds.Count; ++i)
                {
                    if (!directoryIds[i].Equals(elementIds[i]))
                    {
                        return false;
                    }
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Moves selected children of one folder into newParent. Children already directly inside
        /// newParent are skipped. If newParent lies inside any child, a message is shown and the
        /// whole method returns, leaving children moved earlier in the loop moved and later ones
        /// untouched.
        /// </summary>
        public void MoveInCymeVel(FolderChildrenIdsGroup idsGroup, InternalPath newParent, GuiProviderContext guiCtx)
        {
            using (IFileSystemHandle parentHandle = this.userQueriesFacade.ObtainFileSystemHandle(idsGroup.ParentFolderIdPath))
            using (IFileSystemHandle dirHandle = this.userQueriesFacade.ObtainFileSystemHandle(newParent))
            {
                IBardVisualRemotePath sourcePath = parentHandle.GetRemotePath();
                IBardVisualRemotePath targetPath = dirHandle.GetRemotePath();
                foreach (ulong elementInternalId in idsGroup.ChildrenIds)
                {
                    using (IFileSystemHandle elementHandle = this.userQueriesFacade.ObtainFileSystemHandle(parentHandle.GetInternalPath().Combine(elementInternalId)))
                    {
                        if (IsAlreadyInDirectory(elementHandle, dirHandle))
                        {
                            continue;
                        }
                        else if (IsDirectoryInsideElement(elementHandle, dirHandle))
                        {
                            this.guiProvider.GetGui(guiCtx).ShowMessage(Resource.FSM_MovingToSubdirectory);
                            return;
                        }

                        // Each move gets a new coordinator from the element's and target folder's
                        // internal paths. The coordinator receives this facade along with the
                        // shared collaborators.
                        new FileMoveCoordinator(elementHandle.GetInternalPath(), dirHandle.GetInternalPath(), webServices, userQueriesFacade, guiProvider, this, synchronizationDatabaseHandlesManager, crashRecovery, transferTasks, rSync, actionsFactory, synchronizationHelper, synchronizationDatabase, logOnInfo.IsAdmin, guiCtx).Run();
                    }
                }
            }
        }

        /// <summary>
        /// Opens the parent by internal path for the duration of the call and delegates to the
        /// handle overload.
        /// </summary>
        public void CreateFolder(InternalPath parentPath, string folderName, EncryptionType encryptionType)
        {
            using (IFileSystemHandle parentHandle = this.userQueriesFacade.ObtainFileSystemHandle(parentPath))
            {
                this.CreateFolder(parentHandle, folderName, encryptionType);
            }
        }

        /// <summary>
        /// Creates a folder under an open parent handle after checking, in order: a synchronized
        /// parent with two-way status OFF, an invalid name, an invalid full path, and an existing
        /// subdirectory with the same name. Only subdirectories are compared, with exact
        /// case-sensitive string equality. Remote access-denied and folder-data retrieval errors
        /// are both reported as NoWritePrivilageException carrying the parent's full path.
        /// </summary>
        public void CreateFolder(IFileSystemHandle parentHandle, string folderName, EncryptionType encryptionType)
        {
            try
            {
                if (parentHandle.GetElement().IsSynchronized)
                {
                    TwoWayStatus stat = this.userQueriesFacade.GetTwoWayStatus(parentHandle.GetRemotePath());
                    if (stat == TwoWayStatus.OFF)
                    {
                        throw new AddToSynchronizedDirectoryException(Resource.UAF_AttemptToAddToSynchronizedDir);
                    }
                }
                if (!IBardVisualRemotePath.IsRemotePathPartValid(folderName))
                {
                    throw new InvalidFolderNameException(folderName);
                }

                IBardVisualRemotePath fullItemPath = parentHandle.GetRemotePath().Combine(folderName);
                if (!fullItemPath.IsValid())
                {
                    throw new PathTooLongException();
                }

                foreach (IDirectory convictionalElement in parentHandle.GetContents().Subdirectories)
                {
                    if (convictionalElement.Name == folderName)
                    {
                        throw new RemoteElementAlreadyExistException(parentHandle.GetRemotePath().Combine(convictionalElement.Name).ProjectionPath);                        
                    }
                }

                // The explicit cast from the nullable database id throws InvalidOperationException
                // when the parent's contents have no id. That exception is not among the two
                // converted below.
                long id = (long)parentHandle.GetContents().DatabaseId;
                IAddRemoteAction createFolderAction = this.actionsFactory.CreateAddNewFolderAction(id, folderName, encryptionType);
                using (IRemoteActionSession session = this.rSync.CreateSingleActionSession())
                {
                    session.PerformAction(createFolderAction);
                }
            }
            catch (IBardCoreStructure.RemoteCommunication.Exceptions.RSyncExceptions.FileAccessDeniedException)
            {
                throw new NoWritePrivilageException(parentHandle.GetRemotePath().FullPath);
            }
            catch (CannotRetrieveFolderDataException)
            {
                throw new NoWritePrivilageException(parentHandle.GetRemotePath().FullPath);
            }
        }

        /// <summary>
        /// Remote-path entry point. A parent that cannot be found is logged and shown as an error,
        /// and the method returns normally. The handle is disposed in the finally block whether or
        /// not it was obtained.
        /// </summary>
        public void CreateFolder(IBardVisualRemotePath parentPath, string folderName, EncryptionType encryptionType, GuiProviderContext guiCtx)
        {
            IFileSystemHandle handle = null;
            try
            {
                handle = this.userQueriesFacade.ObtainFileSystemHandle(parentPath);
                this.CreateFolder(handle.GetInternalPath(), folderName, encryptionType);
                return;
            }
            catch (FileSystemElementNotFoundException ex)
            {
                Logger.WriteException(loggedUserContext, ex);
                this.guiProvider.GetGui(guiCtx).ShowErrorMessage(ex);
                return;
            }
            finally
            {
                if (handle != null)
                {
                    handle.Dispose();
                }
            }
        }

        public void TurnOnVersionControl(InternalPath idPath, GuiProviderContext guiCtx)
        {
            PerformVersioningModeChange(idPath, new VersionControlEnabler(this.rSync, this.actionsFactory), guiCtx);
        }

        public void TurnOffVersionControl(InternalPath idPath, GuiProviderContext guiCtx)
        {
            PerformVersioningModeChange(idPath, new VersionControlTurnOffFactory(this.rSync, this.actionsFactory), guiCtx);
        }

        /// <summary>
        /// Runs a version-control change on one element under a processing bar through
        /// RunRemoteOperation. An RSyncException is logged and posted in the background and not
        /// rethrown, so the caller sees a normal return. Other exceptions propagate.
        /// </summary>
        private void PerformVersioningModeChange(InternalPath internalPath, SingleActionBase vcDelegate, GuiProviderContext guiCtx)
        {
            try
            {
                using (IBardCore.Utils.General.ProcessingBarGuiKeeper(this.guiProvider.GetGui(guiCtx)))
                {
                    using (IFileSystemHandle handle = this.userQueriesFacade.ObtainFileSystemHandle(internalPath))
                    {
                        this.RunRemoteOperation(handle,
                            vcDelegate, guiCtx);
                    }
                }
            }
            catch (RSyncException ex)
            {
                Logger.WriteException(loggedUserContext, ex);
                this.guiProvider.GetGui(guiCtx).PostBackgroundMessage(ex, CollectedError.Subsystem.Client);

            }
        }

        /// <summary>
        /// Removes one stored version of a file under a processing bar. It goes through
        /// RunRemoteOperation, so it is locked and recorded for crash recovery like a delete.
        /// </summary>
        public void DeletePreviousVerion(IBardVisualRemotePath remotePath, IRemoteFileVersionData versionData, GuiProviderContext guiCtx)
        {
            using (IBardCore.Utils.General.ProcessingBarGuiKeeper(this.guiProvider.GetGui(guiCtx)))
            {
                using (IFileSystemHandle handle = this.userQueriesFacade.ObtainFileSystemHandle(remotePath))
                {
                    this.RunRemoteOperation(handle, new RemoveFileVersionAction(versionData, this.rSync, this.actionsFactory), guiCtx);
                }
            }
        }

        /// <summary>
        /// Downloads a chosen previous version into a folder the user picks, under the file's
        /// current name. A non-file element throws, and a cancelled folder choice returns without
        /// creating a task. The task is built while the handle is open but executed immediately,
        /// not queued, after the handle is released, and the returned session is shown in a
        /// quick-download window.
        /// </summary>
        public void DownloadPreviousVersion(IBardVisualRemotePath remotePath, IRemoteFileVersionData versionData, GuiProviderContext guiCtx)
        {
            ITransferTask taskForDownloading;
            using (IFileSystemHandle remoteHandle = this.userQueriesFacade.ObtainFileSystemHandle(remotePath))
            {
                IFileSystemElement elm = remoteHandle.GetElement();
                IFile downloadedPreviousVersion = elm as IFile;

                if (downloadedPreviousVersion == null)
                {
                    throw new FileSystemElementIsNotFile(elm.InternalId);
                }

                string path = this.guiProvider.GetGui(guiCtx).GetPathToRestoreTo();
                if (path == null)
                {
                    return;
                }
                IBardLocalPath localDir = IBardLocalPath.Wrap(path);
                IBardLocalPath localTarget = localDir.Combine(downloadedPreviousVersion.Name);

                taskForDownloading = this.taskFactory.CreateDownloadPreviousVersionTask(versionData, remotePath,
                    localTarget, new DownloadOverwriteDecisionProvider(this.guiProvider, false), 0, guiCtx);
            }

            ITransferSession session = this.transferTasks.ExecuteTaskImmediately(taskForDownloading);
            this.guiProvider.GetGui(guiCtx).ShowNewQuickDownloadGui(session);
        }

        /// <summary>
        /// Queues a previous-version download to the given local target and returns the task. The
        /// element must be a file. The caller's overwrite provider decides conflicts.
        /// </summary>
        public ITransferTask DownloadPreviousVersion(IBardVisualRemotePath remoteFile,
            IRemoteFileVersionData version, IBardLocalPath targetPath,
            IDownloadOverwriteDecisionProvider overwriteProvider, GuiProviderContext guiCtx)
        {
            using (IFileSystemHandle handle = this.userQueriesFacade.ObtainFileSystemHandle(remoteFile))
            {
                IFileSystemElement elm = handle.GetElement();
                IFile downloadedPreviousVersion = elm as IFile;
                if (downloadedPreviousVersion == null)
        {
                    throw new FileSystemElementIsNotFile(elm.InternalId);
        }

                ITransferTask dwnlTask = this.taskFactory.CreateDownloadPreviousVersionTask(version,
                    remoteFile, targetPath, overwriteProvider, 0, guiCtx);
                this.transferTasks.AddToQueue(dwnlTask);

                return dwnlTask;
            }
        }

        /// <summary>
        /// Downloads preivous version of the file to a given location. Furtheron this method doesn't provide a session, so the caller is not obligated to trace the transfer process.
        /// </summary>
        public ITransferTask DownloadPreviousVersion(IBardVisualRemotePath remoteFile, IRemoteFileVersionData version, IBardLocalPath targetPath, GuiProviderContext guiCtx)
        {
            // A new default overwrite provider is created for each call.
            return this.DownloadPreviousVersion(
                remoteFile,
                version,
                targetPath,
                new DownloadOverwriteDecisionProvider(this.guiProvider, false),
                guiCtx);
        }

        /// <summary>
        /// Finds the version with versionId among the file's versions and queues its download. No
        /// match throws FileVersionNotFoundException. SingleOrDefault throws
        /// InvalidOperationException if two versions share the id.
        /// </summary>
        public ITransferTask DownloadPreviousVersion(IBardVisualRemotePath remotePath, long versionId, IBardLocalPath targetPath,
            IDownloadOverwriteDecisionProvider overwriteDecisionProvider, GuiProviderContext guiCtx)
        {
            ICollection<IRemoteFileVersionData> prevVersions = this.userQueriesFacade.GetFileVersions(remotePath, guiCtx);
            IRemoteFileVersionData prevVersion = prevVersions.SingleOrDefault(t => t.Id == versionId);
            if (prevVersion != null)
            {
                return this.DownloadPreviousVersion(remotePath, prevVersion, targetPath, overwriteDecisionProvider, guiCtx);
            }
            throw new FileVersionNotFoundException();
        }

        /// <summary>
        /// Asks before deleting all previous versions. Only an explicit No returns false. Any other
        /// result proceeds, and true is returned after the delete finishes. The handle is obtained
        /// before the dialog and stays open through the operation.
        /// </summary>
        public bool DeleteAllPreviousVersions(InternalPath idPath, GuiProviderContext guiCtx)
        {
            using (IFileSystemHandle handle = this.userQueriesFacade.ObtainFileSystemHandle(idPath))
            {
                YesNoDialogResult result = this.guiProvider.GetGui(guiCtx).ShowYesNoDialog(Resource.UAF_ConfirmRemoveAllPreviousVersions);
                if (result == YesNoDialogResult.No)
                {
                    return false;
                }
                using (IBardCore.Utils.General.ProcessingBarGuiKeeper(this.guiProvider.GetGui(guiCtx)))
                {
                    this.RunRemoteOperation(handle, new DeleteAllVersionsAction(this.rSync, this.actionsFactory), guiCtx);
                }
                return true;
            }
        }

        /// <summary>
        /// Sends the text as a suggestion in its own single-action session. Failures are logged and
        /// rethrown unchanged.
        /// </summary>
        public void AddSuggestions(string suggestion)
        {
            try
            {
                using (IRemoteActionSession session = this.rSync.CreateSingleActionSession())
                {
                    session.PerformAction(this.actionsFactory.CreateAddSuggestionAction(suggestion));
                }
            }
            catch (Exception ex)
            {
                Logger.WriteException(loggedUserContext, ex);
                throw;
            }
        }

        /// <summary>
        /// Sends a report with its message, collected logs, version and language in one
        /// single-action session. Failures are logged and rethrown.
        /// </summary>
        public void AddReport(string message, LogCollection logCollection, string version, string lang)
        {
            try
            {
                using (IRemoteActionSession session = this.rSync.CreateSingleActionSession())
                {
                    session.PerformAction(this.actionsFactory.CreateAddReportAction(message, logCollection, version, lang));
                }
            }
            catch (Exception ex)
            {
                Logger.WriteException(loggedUserContext, ex);
                throw;
            }
        }

        /// <summary>
        /// Shared protocol for subtree-wide remote operations. It locks the handle's remote
        /// subtree, registers the recovery info the operation builds for that lock, runs the
        /// operation through SaveCrashRecoveryInfo with the element's database id, and removes the
        /// record only on success. If the operation throws, the lock is still released by the using
        /// block but the recovery record stays registered. DatabaseId.Value throws
        /// InvalidOperationException for an element without an id.
        /// </summary>
        internal void RunRemoteOperation(IFileSystemHandle handle, ICrashRecoveryAccess operation, GuiProviderContext guiCtx)
        {
            IBardVisualRemotePath sourceRemotePath = handle.GetRemotePath();
            using (ISynchronizationDatabaseSubtreeHandle subtreeHandle = this.synchronizationDatabaseHandlesManager.AcquireSubtreeOperationLock(sourceRemotePath))
            {
                ICrashRecoveryInfoHandle crHndl = this.crashRecovery.Register(operation.GetCrashRecoveryInfo(subtreeHandle, guiCtx));

                operation.SaveCrashRecoveryInfo(handle.GetElement().DatabaseId.Value, subtreeHandle, crHndl);
                
                crHndl.Remove();
            }
        }
        
        public void SendInvitation(string eMail, int type)
        {
            this.webServices.SendInvitation(eMail, type);
        }

        public void OpenWWW(GuiProviderContext guiCtx)
        {
            this.OpenWWW(guiCtx, null);
        }

        /// <summary>
        /// Builds the auto-login address by concatenating a base URL and a hash from the web
        /// service. The language-specific AutoLoginURL replaces the resource default only when it
        /// is not null, and any exception from that lookup is swallowed so the default is kept.
        /// Example: base "X" and hash "Y" give "XY", with no separator added. A RemoteException is
        /// logged, posted and rethrown.
        /// </summary>
        public string GetAutoLoginUrl(UserProfileLinkTag? linkTag, UrlParameters parameters, GuiProviderContext guiCtx)
        {
            try
            {
                string baseUrl = Resource.URL_AutoLogin;
                try
                {
                    string rightUrl = this.GetURLsByLang().AutoLoginURL;
                    baseUrl = rightUrl ?? baseUrl;
                }
                catch (Exception) { }
                return baseUrl + this.GetHash(linkTag, parameters.ToString());
            }
            catch (RemoteException ex)
            {
                Logger.WriteException(loggedUserContext, ex);
                this.guiProvider.GetGui(guiCtx).PostBackgroundMessage(ex);
                throw;
            }
        }

        /// <summary>
        /// Opens the link as given. A RemoteException is logged and posted, not rethrown.
        /// </summary>
        public void RedirectToWWWW(GuiProviderContext guiCtx, string link)
        {
            try
            {
                this.guiProvider.GetGui(guiCtx).OpenBrowser(link);
            }
            catch (RemoteException ex)
            {
                Logger.WriteException(loggedUserContext, ex);
                this.guiProvider.GetGui(guiCtx).PostBackgroundMessage(ex);
            }
        }

        public void OpenWWW(GuiProviderContext guiCtx, UserProfileLinkTag? linkTag)
        {
            this.OpenWWW(guiCtx, linkTag, new UrlParameters());
        }

        /// <summary>
        /// Builds the auto-login URL and opens it. A RemoteException from either step is logged and
        /// posted here, and the method returns normally.
        /// </summary>
        public void OpenWWW(GuiProviderContext guiCtx, UserProfileLinkTag? linkTag, UrlParameters parameters)
        {
            string url;
            try
            {
                url = this.GetAutoLoginUrl(linkTag, parameters, guiCtx);
                this.guiProvider.GetGui(guiCtx).OpenBrowser(url);
            }
            catch (RemoteException ex)
            {
                Logger.WriteException(loggedUserContext, ex);
                this.guiProvider.GetGui(guiCtx).PostBackgroundMessage(ex);
            }
        }

        /// <summary>
        /// Grants the user read and/or write access to the element with fileId. The handler is
        /// attached before the action runs, so when the action raises FileSharedWithUser, the
        /// sharing status of path is flagged as changed.
        /// </summary>
        public void ShareFile(InternalPath path, long fileId, string userLogin, bool read, bool write)
        {
            IShareWithUserAction shareAction = this.actionsFactory.CreateShareWithUserAction(fileId, userLogin, read, write);
            shareAction.FileSharedWithUser += (object sender, FileSharedWithUserEventArgs args) =>
            {
                this.userQueriesFacade.NotifySharingStatusChange(path);
            };
            using (IRemoteActionSession actionSession = this.rSync.CreateSingleActionSession())
            {
                actionSession.PerformAction(shareAction);
            }
        }

        /// <summary>
        /// Resolves the remote path to its internal path and database id, then shares through the
        /// id overload. A missing element is logged and shown as an error. id.Value throws if the
        /// element has no database id.
        /// </summary>
        public void ShareFile(IBardVisualRemotePath cymeVelPath, string userLogin, bool read, bool write, GuiProviderContext guiCtx)
        {
            IFileSystemHandle handle = null;
            try
            {
                handle = this.userQueriesFacade.ObtainFileSystemHandle(cymeVelPath);
                InternalPath internalPath = handle.GetInternalPath();
                long? id = handle.GetElement().DatabaseId;
                ShareFile(internalPath, id.Value, userLogin, read, write);
            }
            catch (FileSystemElementNotFoundException ex)
            {
                Logger.WriteException(loggedUserContext, ex);
                this.guiProvider.GetGui(guiCtx).ShowErrorMessage(ex);
            }
            finally
            {
                if (handle != null)
                {
                    handle.Dispose();
                }
            }
        }

        /// <summary>
        /// Opens the sharing GUI with a session bound to the internal path. No remote call is made
        /// here.
        /// </summary>
        public void ShareFile(InternalPath path, GuiProviderContext guiCtx)
        {
            IShareElementActions sharingActions = new FileSharingSession(path, userQueriesFacade, webServices, rSync, actionsFactory);
            this.guiProvider.GetGui(guiCtx).ShowItemSharingGui(sharingActions);
        }

        /// <summary>
        /// Creates an outside share from the element's database id and name. The handle stays open
        /// until the client call returns.
        /// </summary>
        public ISharingOutside ShareFileOutside(IBardVisualRemotePath remotePath)
        {
            using (IFileSystemHandle handle = this.userQueriesFacade.ObtainFileSystemHandle(remotePath))
            {
                IFileSystemElement element = handle.GetElement();
                return this.springApiClient.CreateSharingOutside(element.DatabaseId.Value, element.Name);
            }
        }

        public ISharingOutside EditSharingOutside(ISharingOutside sharingParameter)
        {
            return this.springApiClient.EditSharingOutside(sharingParameter);
        }

        public void DeleteFileSharing(long sharingOutsideId)
        {
            this.springApiClient.DeleteSharingOutside(sharingOutsideId);
        }

        /// <summary>
        /// Looks up the outside share by the element's database id.
        /// </summary>
        public ISharingOutside GetSharingOutside(IBardVisualRemotePath remotePath)
        {
            using (IFileSystemHandle handle = this.userQueriesFacade.ObtainFileSystemHandle(remotePath))
            {
                IFileSystemElement element = handle.GetElement();
                return this.springApiClient.GetSharingOutside(element.DatabaseId.Value);
            }
        }

        public List<ISharingPrivileges> GetSharingInsideUsers(IBardVisualRemotePath remotePath)
        {
            using (IFileSystemHandle handle = this.userQueriesFacade.ObtainFileSystemHandle(remotePath))
            {
                IFileSystemElement element = handle.GetElement();
                // The second argument is passed as null to the client call.
                return this.springApiClient.GetSharingInsideUsers(element.DatabaseId.Value, null);
            }
        }

        /// <summary>
        /// Returns null after showing an error when the path cannot be resolved. Otherwise it
        /// returns a sharing session bound to the element's internal path, and the handle is
        /// disposed in both cases.
        /// </summary>
        public IShareElementActions GetSharingInfo(IBardVisualRemotePath path, GuiProviderContext guiCtx)
        {
            IShareElementActions res;
            IFileSystemHandle handle = null;
            try
            {
                handle = this.userQueriesFacade.ObtainFileSystemHandle(path);
                res = new FileSharingSession(handle.GetInternalPath(), userQueriesFacade, webServices, rSync, actionsFactory);
            }
            catch (FileSystemElementNotFoundException ex)
            {
                Logger.WriteException(loggedUserContext, ex);
                this.guiProvider.GetGui(guiCtx).ShowErrorMessage(ex);
                return null;
            }
            finally
            {
                if (handle != null)
                {
                    handle.Dispose();
                }
            }
            return res;
        }
        
        /// <summary>
        /// Starts an immediate synchronization of the local path in default mode through the
        /// background manager.
        /// </summary>
        public void SynchronizeNow(IBardLocalPath pathToElement, GuiProviderContext guiCtx)
        {
            this.backgroundSynchManager.SynchronizeNow(guiCtx, pathToElement, SyncNowMode.Default);
        }
        
        public void CheckSynchronizationNow(IBardLocalPath localPath)
        {
            this.backgroundSynchManager.SynchronizeNowActively(localPath);
        }

        /// <summary>
        /// The hash comes from the web service and is built from the link tag and the parameter
        /// string.
        /// </summary>
        private string GetHash(UserProfileLinkTag? linkTag, string parameters)
        {
            return this.webServices.GetAutoLoginHash(linkTag, parameters);
        }

        public IURLs GetURLsByLang()
        {
            return this.staticDataProvider.GetUrlsByLang();
        }

        public IAvatar GetUserAvatar(int avatarSize)
        {
            return this.webServices.GetUserAvatar(avatarSize);
        }

        public IAvatar GetUserAvatar(int avatarSize, DateTime lastModified)
        {
            return this.webServices.GetUserAvatar(avatarSize, lastModified);
        }

        public IAvatar GetAvatar(string ssoUserHash, int avatarSize)
        {
            return this.webServices.GetAvatar(ssoUserHash, avatarSize);
        }

        public IAvatar GetAvatar(string ssoUserHash, int avatarSize, DateTime lastModified)
        {
            return this.webServices.GetAvatar(ssoUserHash, avatarSize, lastModified);
        }

        public void SetUserAvatar(byte[] avatar)
        {
            this.webServices.SetUserAvatar(avatar);
        }

        public void DeleteUserAvatar()
        {
            this.webServices.DeleteUserAvatar();
        }

        public ICSMProfile GetCSMUserProfile()
        {
            return this.webServices.GetUserProfile();
        }

        public void DeletLogo()
        {
            this.springApiClient.DeleteLogo();
        }

        public void SetLogo(string fileName, byte[] bytes)
        {
            this.springApiClient.SetLogo(fileName,bytes);
        }

        public byte[] GetLogo()
        {
            return this.springApiClient.GetLogo();
        }

        /// <summary>
        /// A parameterless operation whose result is passed back through
        /// ExecuteAssertedByTokenAction.
        /// </summary>
        private delegate T ChunkOperation<T>();

        /// <summary>
        /// Runs a chunk-transfer operation and turns any failure into the end of that transfer. The
        /// exception message is shown to the user, the session registered under transferId is
        /// disposed and removed under the lock, and the exception is logged and rethrown. After any
        /// failure, including an out-of-range offset, the caller must call InitChunkTransfer again
        /// before reading more.
        /// </summary>
        private T ExecuteAssertedByTokenAction<T>(uint transferId, ChunkOperation<T> doWithToken, GuiProviderContext guiCtx)
        {
            try
            {
                return doWithToken();
            }
            catch (Exception ex)
            {                
                this.guiProvider.GetGui(guiCtx).ShowMessage(ex.Message);
                lock (this.transferSessions)
                {
                    IGetFileChunkRSyncSession failedSession;
                    if (this.transferSessions.TryGetValue(transferId, out failedSession))
                    {
                        ((IDisposable)failedSession).Dispose();
                        this.transferSessions.Remove(transferId);
                    }
                }
                Logger.WriteException(loggedUserContext, ex);
                throw;
            }
        }

        /// <summary>
        /// Opens a chunk-read session for one file under the caller's transfer id. The session is
        /// stored before StartTransfer, so if starting fails, the failure handler finds it and
        /// disposes it. An id already in use throws, and because that exception goes through the
        /// same handler, the existing session with that id is also disposed and removed.
        /// </summary>
        public void InitChunkTransfer(uint transferId, InternalPath elementId, GuiProviderContext guiCtx)
        {
            this.ExecuteAssertedByTokenAction<bool>(
                transferId,
                delegate()
                {
                    lock (this.transferSessions)
                    {
                        if (this.transferSessions.ContainsKey(transferId))
                        {
                            throw new Exception(Resource.UAF_TransferIdAlreadyUsed);
                        }
                        IFileSystemHandle handle = this.userQueriesFacade.ObtainFileSystemHandle(elementId);
                        try
                        {
                            IGetFileChunkRSyncSession session = this.rSync.CreateDefaultGetFileChunkRSyncSession(handle, transferId, this.streamDecoratorProviderFactory);
                            this.transferSessions[transferId] = session;
                            session.StartTransfer();
                        }
                        catch (InvalidCastException ex)
                        {
                            Logger.WriteException(loggedUserContext, ex);
                            throw new Exception(Resource.UAF_TheElementIsAFolder, ex);
                        }
                    }
                    return true;
                },
                guiCtx
            );
        }

        /// <summary>
        /// Returns the chunk that starts at offset, or null at end of file. Valid offsets run from
        /// 0 to FileSize inclusive. Example with FileSize 1000: offset 0 returns the session's
        /// chunk of up to chunkSize bytes, offset 1000 returns null, and offset 1001 throws and
        /// closes the session. An empty file returns null for offset 0. The read happens inside the
        /// lock, so reads for different transfers run one at a time.
        /// </summary>
        public byte[] GetFileChunk(uint transferId, InternalPath elementId, long offset, uint chunkSize, GuiProviderContext guiCtx)
        {
            return this.ExecuteAssertedByTokenAction<byte[]>(
                transferId,
                delegate()
                {
                    byte[] retVal;
                    lock (this.transferSessions)
                    {
                        if (!this.transferSessions.ContainsKey(transferId))
                        {
                            throw new ArgumentException(Resource.UAF_TransferIdNotFound);
                        }

                        IGetFileChunkRSyncSession session = this.transferSessions[transferId];

                        if ((offset < 0) || (offset > session.FileSize))
                        {
                            throw new ArgumentOutOfRangeException("offset", Resource.UAF_ExtractingChunkFromOutOfRangeOffset);
                        }

                        if ((offset == session.FileSize) || (session.FileSize == 0))
                        {
                            retVal= null;
                        }
                        else
                        {
                            retVal = session.GetFileChunk(offset, chunkSize);
                        }
                    }
                    return retVal;
                },
                guiCtx
            );
        }

        public LogOnReturnInformation GetLogOnReturnInformation()
        {
            return this.logOnInfo;
        }

        /// <summary>
        /// Ends and forgets the session for transferId. An unknown id is a no-op. If EndTransfer
        /// throws, the failure handler disposes and removes the session instead.
        /// </summary>
        public void ChunkTransferEnded(uint transferId, bool success, GuiProviderContext guiCtx)
        {
            this.ExecuteAssertedByTokenAction<bool>(
                transferId,
                delegate()
                {
                    lock (this.transferSessions)
                    {
                        if (this.transferSessions.ContainsKey(transferId))
                        {
                            this.transferSessions[transferId].EndTransfer();
                            this.transferSessions.Remove(transferId);
                        }
                    }
                    return true;
                }, guiCtx
            );
        }

        /// <summary>
        /// Downloads a file for immediate use into a location prepared by the execution manager
        /// from the element's name, and runs it after the download through the GUI's completion
        /// runner. The remote path and name are read and the handle released before the download
        /// starts. Once the task ends as Completed or Failed, an allow rule is added to the local
        /// file for Authenticated Users. The task then executes immediately and its session is
        /// shown in a quick-download window.
        /// </summary>
        public void ExecuteFileLocally(InternalPath path, GuiProviderContext guiCtx)
        {
            IBardVisualRemotePath visualRemotePath = null;
            string internalName = null;
            using (IFileSystemHandle handle = this.userQueriesFacade.ObtainFileSystemHandle(path))
            {
                visualRemotePath = handle.GetRemotePath();
                internalName = handle.GetElement().Name;
            }
            MountedLocalPath localPath = this.executionManager.PrepareExecutionDownload(internalName);
            ITransferTask executionTask = this.taskFactory.CreateDownloadTask(visualRemotePath, localPath,
                new DownloadOverwriteDecisionProvider(this.guiProvider, false),
                TransferAction.DownloadForImmediateUse, 0, guiCtx);
            
            ITaskCompletionProcessRunner runner = this.guiProvider.GetGui(guiCtx).GetNewTaskCompletionProcessRunner(localPath.FullPath);
            EventHandler<TransferTaskUpdatedEventArgs> eventHandler = delegate(object sender, TransferTaskUpdatedEventArgs e)
                {
                    if (e.Task.Status == TransferStatus.Completed || e.Task.Status == TransferStatus.Failed)
                    {
                        try
                        {
                            // The rule grants read, execute, read-attributes, read-permissions and
                            // delete rights. Any failure, such as the file being absent after a
                            // failed download, is logged and ignored.
                            System.Security.AccessControl.FileSecurity fs = System.IO.File.GetAccessControl(localPath.FullPath);
                            System.Security.Principal.SecurityIdentifier sid = new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.AuthenticatedUserSid, null);

                            fs.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(sid, System.Security.AccessControl.FileSystemRights.ReadData | System.Security.AccessControl.FileSystemRights.ReadExtendedAttributes | System.Security.AccessControl.FileSystemRights.ExecuteFile | System.Security.AccessControl.FileSystemRights.ReadAttributes | System.Security.AccessControl.FileSystemRights.Delete | System.Security.AccessControl.FileSystemRights.ReadPermissions, System.Security.AccessControl.AccessControlType.Allow));
                            System.IO.File.SetAccessControl(localPath.FullPath, fs);
                        }
                        catch (Exception ex)
                        {
                            Logger.WriteException(loggedUserContext, ex);
                        }
                    }
                };
            // The handler and the runner are attached before the task starts, so no status update
            // is raised before they are listening.
            executionTask.Updated += eventHandler;
            runner.AttachTo(executionTask);

            ITransferSession session = this.transferTasks.ExecuteTaskImmediately(executionTask);
            this.guiProvider.GetGui(guiCtx).ShowNewQuickDownloadGui(session);
        }

        /// <summary>
        /// Re-enables synchronization for a local path within its parent synchronization root. The
        /// lock covers the root's entire target remote subtree, not only the element, while the
        /// root's database handle restores synchronization to the path.
        /// </summary>
        public void EnableBackup(IBardLocalPath localPath)
        {
           
            ISynchronizationRoot srvRootItem = this.synchronizationDatabase.FindParentRootNode(localPath);
            using (ISynchronizationDatabaseSubtreeHandle subtreeHandle = synchronizationDatabaseHandlesManager.AcquireSubtreeOperationLock(srvRootItem.TargetRemotePath))
            {
                    subtreeHandle.RestoreSynchronizationTo(localPath, srvRootItem);
            }   

        }

        /// <summary>
        /// Shows a file's properties together with its version list. Non-file elements are ignored
        /// without any message. Versions are fetched under a processing bar, and the form is shown
        /// while the handle is still open.
        /// </summary>
        public void ShowPreviousVersions(InternalPath idPath, GuiProviderContext guiCtx)
        {
            IFileSystemElement element = null;
            using (IFileSystemHandle handle = this.userQueriesFacade.ObtainFileSystemHandle(idPath))
            {
                element = handle.GetElement();
                if (!(element is IFile))
                {
                    return;
                }
                IFile file = (IFile)element;
                ICollection<IRemoteFileVersionData> versions;
                using (IBardCore.Utils.General.ProcessingBarGuiKeeper(this.guiProvider.GetGui(guiCtx)))
                {
                    versions = webServices.GetFileVersions((long)file.DatabaseId);
                }
                this.guiProvider.GetGui(guiCtx).ShowFilePropertiesForm(handle.GetRemotePath(), file, versions);
            }
        }

        public void ShowFileProperties(InternalPath idPath, GuiProviderContext guiCtx)
        {
            IFileSystemElement element = null;
            using (IFileSystemHandle handle = this.userQueriesFacade.ObtainFileSystemHandle(idPath))
            {
                element = handle.GetElement();
                this.guiProvider.GetGui(guiCtx).ShowFilePropertiesForm(handle.GetRemotePath(), element);
                return;
            }
        }

        /// <summary>
        /// The handle itself is passed to the permissions form and is disposed when that call
        /// returns.
        /// </summary>
        public void ShowPermissions(InternalPath idPath, GuiProviderContext guiCtx)
        {
            using (IFileSystemHandle handle = this.userQueriesFacade.ObtainFileSystemHandle(idPath))
            {
                this.guiProvider.GetGui(guiCtx).ShowPermissionsForm(handle);
            }
        }

        /// <summary>
        /// A login equal to the email address is cleared to null on the returned profile object. A
        /// null profile is returned unchanged.
        /// </summary>
        public IUserProfile GetUserProfile()
        {
            IUserProfile profile = this.springApiClient.GetUserProfile();
            if (profile != null)
            {
                if (profile.Login == profile.Email)
                {
                    profile.Login = null;
                }
            }
            return profile; 
        }

        public IPartnerProfile GetPartnerProfile()
        {
            return this.springApiClient.GetPartnerProfile();
        }

        public void RefreshUserProfile()
        {
            this.springApiClient.RefreshUserProfile();
        }

        public IRemoteUserSettings GetRemoteUserSettings()
        {
            return this.webServices.GetRemoteUserSettings();
        }

        /// <summary>
        /// Each of these settings is sent as one action in its own single-action session.
        /// </summary>
        public void SetAllowRemoteLogout(bool allowRemoteLogout)
        {
            using (IRemoteActionSession session = this.rSync.CreateSingleActionSession())
            {
                session.PerformAction(this.actionsFactory.CreateSetAllowRemoteLogout(allowRemoteLogout));
            }
        }

        public void SetComputerName(string sid, string computerName)
        {
            using (IRemoteActionSession session = this.rSync.CreateSingleActionSession())
            {
                session.PerformAction(this.actionsFactory.CreateSetComputerName(sid, computerName));
            }
        }

        /// <summary>
        /// Requires the element to have a database id, otherwise ArgumentException. It sends the
        /// group name, group read/write flags and others read/write flags in one action.
        /// </summary>
        public void SetFilePrivileges(IFileSystemHandle handle, IFilePermissions permissions)
        {
            IFileSystemElement elt = handle.GetElement();
            if (elt.DatabaseId != null)
            {
                using (IRemoteActionSession session = this.rSync.CreateSingleActionSession())
                {
                    IRemoteAction action = this.actionsFactory.CreateAlterFilePrivilegesAction(elt.DatabaseId.Value, permissions.GroupName, permissions.GroupRead, permissions.GroupWrite, permissions.OthersRead, permissions.OthersWrite);
                    session.PerformAction(action);
                }
            }
            else
            {
                throw new ArgumentException(Resource.UAF_InvalidFileHandleArgument);
            }
        }

        /// <summary>
        /// Same id requirement as SetFilePrivileges. It sends the new owner for the element's
        /// database id.
        /// </summary>
        public void ChangeFileOwner(IFileSystemHandle handle, string owner)
        {
            IFileSystemElement elt = handle.GetElement();
            if (elt.DatabaseId != null)
            {
                using (IRemoteActionSession session = this.rSync.CreateSingleActionSession())
                {
                    IRemoteAction action = this.actionsFactory.CreateChangeFileOwnerAction(elt.DatabaseId.Value, owner);
                    session.PerformAction(action);
                }
            }
            else
            {
                throw new ArgumentException(Resource.UAF_InvalidFileHandleArgument);
            }
        }

        /// <summary>
        /// The notification and backup-log methods below pass their arguments straight to the
        /// Spring API client and return its result.
        /// </summary>
        public IList<IBackupNotificationsSetting> GetDatabaseBackupNotifications(long taskId)
        {
            return this.springApiClient.GetDatabaseBackupNotifications(taskId);
        }

        public bool UpdateDatabaseBackupNotifications(long taskId, IEnumerable<IBackupNotificationsSetting> taskSettings)
        {
            return this.springApiClient.UpdateDatabaseBackupNotifications(taskId, taskSettings);
        }

        public IList<IBackupNotificationsSetting> GetFileBackupNotifications(long taskId)
        {
            return this.springApiClient.GetFileBackupNotifications(taskId);
        }

        public bool UpdateFileBackupNotifications(long taskId, IEnumerable<IBackupNotificationsSetting> taskSettings)
        {
            return this.springApiClient.UpdateFileBackupNotifications(taskId, taskSettings);
        }

        public IDailyNotificationsSetting GetDailyNotifications()
        {
            return this.springApiClient.GetDailyNotifications();
        }

        public bool UpdateDailyNotifications(IDailyNotificationsSetting notificationsSetting)
        {
            return this.springApiClient.UpdateDailyNotifications(notificationsSetting);
        }

        public IList<IBackupLog> GetDatabaseBackupLogs(long taskId)
        {
            return this.springApiClient.GetDatabaseBackupLogs(taskId);
        }

        public IList<IBackupLog> GetFileBackupsLogs(long taskId)
        {
            return this.springApiClient.GetFileBackupsLogs(taskId);
        }

        /// <summary>
        /// Resolver used by Restore. It maps the remote element to its synchronized local path and
        /// returns that path's parent, cast to MountedLocalPath. Example: /R/docs synchronized at
        /// D:\sync\docs yields D:\sync, so the restore recreates docs in its synchronized location.
        /// The cast throws InvalidCastException if the parent is not a MountedLocalPath.
        /// </summary>
        private MountedLocalPath GetLocalParentPath(IBardVisualRemotePath remotePath)
        {
            return (MountedLocalPath)this.synchronizationDatabase.GetLocalPath(remotePath).GetParent();
        }
    }
}
