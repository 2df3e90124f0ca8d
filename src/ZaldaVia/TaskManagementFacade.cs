/*
 * Creates and removes backup and two-way synchronization tasks for local folders, files, network
 * locations and SQL Server databases. It ties together the local synchronization database, remote
 * actions sent through the connector, crash-recovery registration, credentials storage and the
 * background synchronization manager. Public entry points raise a shared tasks-in-progress counter
 * by the number of items up front and lower it per item in finally blocks, firing
 * TasksInProgressChanged on every change. File-based requests go through AddSynchronizationTasks
 * and CreateSynchronizationRoot, which validate the target under a subtree lock and hand remote
 * registration and local root creation to an UploadStrategy subclass. After a root exists locally,
 * its schedule and filter are applied, it is handed to the synchronization manager, and it can be
 * synchronized at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Utils;
using IBardCore.Utils;
using IBardCommon.Paths;
using IBardCoreStructure.Configuration;
using IBardCoreStructure.CrashRecovery;
using IBardCoreStructure.DataElements;
using IBardCoreStructure.FunctionalSubsystems;
using IBardCoreStructure.FunctionalSubsystems.CachedFileSystem;
using IBardCoreStructure.FunctionalSubsystems.CredentialsStore;
using IBardCoreStructure.FunctionalSubsystems.Crypt;
using IBardCoreStructure.FunctionalSubsystems.DatabaseBackup;
using IBardCoreStructure.FunctionalSubsystems.DatabaseBackup.Data;
using IBardCoreStructure.FunctionalSubsystems.LocalDBManagement;
using IBardCoreStructure.FunctionalSubsystems.WorkingCopies;
using IBardCoreStructure.HighLevelLogic;
using IBardCoreStructure.HighLevelLogic.BGSynchronizationManagement;
using IBardCoreStructure.HighLevelLogic.Exceptions;
using IBardCoreStructure.HighLevelLogic.GUI;
using IBardCoreStructure.HighLevelLogic.SynchronizationDatabaseWrapper;
using IBardCoreStructure.RemoteCommunication;
using IBardCoreStructure.RemoteCommunication.Actions;
using IBardCoreStructure.RemoteCommunication.Actions.Synchronize;
using IBardCoreStructure.RemoteCommunication.Actions.Upload;
using IBardCoreStructure.RemoteCommunication.Exceptions;
using IBardCoreStructure.RemoteCommunication.Exceptions.CryptoExceptions;
using IBardCoreStructure.RemoteCommunication.Exceptions.RSyncExceptions;
using IBardCoreStructure.RemoteCommunication.RSync;
using IBardCoreStructure.TaskScheduler;
using IBardRemoteActions.Utils;
using Language;
using ZaldaVia.RecoveryInfo;

namespace ZaldaVia
{
    /// <summary>
    /// Derives from MarshalByRefObject, so callers in another application domain get a proxy to
    /// this instance rather than a copy of it.
    /// </summary>
    public class TaskManagementFacade : MarshalByRefObject, ITaskManagementFacade
    {
        private readonly ISQLServerBackupFeature backupFeature;
        private readonly IUserQueriesFacade userQueries;
        private readonly UserActionsFacade userActions;
        private readonly IGuiDispatcher guiDispatcher;
        private readonly ISynchronizationDatabase syncDatabase;
        private readonly ICrashRecoveryManager crashRecoveryManager;
        private readonly ISynchronizationDatabaseHandlesManager handlesManager;
        private readonly IRSyncConnector connector;
        private readonly IActionsAbstractFactory actionsFactory;
        private readonly ISynchronizationManager synchronizationManager;
        private readonly IRemoteDataProvider remoteDataProvider;
        private readonly SyncPathCoordinator pathCoordinator;
        private readonly IScheduler taskScheduler;
        private readonly ISourceAccessManager sourceAccessManager;
        private readonly ICredentialsStore credentialsStorage;
        private readonly Features featureSet;
        private readonly ILoggedUserContext userContext;
        private readonly ProfileConfiguration profileConfiguration;
        /// <summary>
        /// Backs the TasksInProgressChanged event, so handlers are added, removed and raised
        /// through the wrapper instead of a plain delegate field.
        /// </summary>
        private readonly ThreadSafeEventWrapper<TasksInProgressChangedEventArgs> tasksInProgressChangedWrapper = new ThreadSafeEventWrapper<TasksInProgressChangedEventArgs>();
        /// <summary>
        /// Running number of items still being processed across all operations, changed only
        /// through Interlocked in the two helpers below so concurrent operations do not lose
        /// updates.
        /// </summary>
        private int tasksInProgress = 0;
        /// <summary>
        /// Assigned only by AddDefaultBackupTaskIfNecessary, after the default two-way task was
        /// added without an exception; stays null otherwise.
        /// </summary>
        private IBardLocalPath defaultTwoWayLocalPath;

        public TaskManagementFacade(
            ISQLServerBackupFeature sqlBackupFeature,
            IUserQueriesFacade queriesFacade,
            UserActionsFacade actionsFacade,
            IRemoteDataProvider webServices,
            IScheduler scheduler,
            IGuiDispatcher guiProvider,
            ISynchronizationDatabase synchronizationDB,
            ICrashRecoveryManager crashRecovery,
            ISynchronizationDatabaseHandlesManager synchronizationDatabaseHandlesManager,
            IRSyncConnector rsyncConnector,
            IActionsAbstractFactory remoteActionsFactory,
            ISynchronizationManager backgroundSynchronization,
            ISourceAccessManager sourceAccess,
            ICredentialsStore credentialsStore,
            ILoggedUserContext loggedUserContext,
            Features features,
            ProfileConfiguration configuration)
        {
            backupFeature = sqlBackupFeature;
            userQueries = queriesFacade;
            guiDispatcher = guiProvider;
            syncDatabase = synchronizationDB;
            crashRecoveryManager = crashRecovery;
            handlesManager = synchronizationDatabaseHandlesManager;
            connector = rsyncConnector;
            actionsFactory = remoteActionsFactory;
            synchronizationManager = backgroundSynchronization;
            remoteDataProvider = webServices;
            userActions = actionsFacade;
            taskScheduler = scheduler;
            sourceAccessManager = sourceAccess;
            credentialsStorage = credentialsStore;
            userContext = loggedUserContext;
            featureSet = features;
            profileConfiguration = configuration;

            // Built from the same injected services; CreateSynchronizationRoot uses it to test
            // whether a target subtree already holds synchronized elements before overwriting or
            // linking it.
            pathCoordinator = new SyncPathCoordinator(remoteDataProvider, handlesManager, userQueries, connector);
        }

        public IBardLocalPath DefaultTwoWayLocalPath { get { return defaultTwoWayLocalPath; } private set { defaultTwoWayLocalPath = value; } }

        public event EventHandler<TasksInProgressChangedEventArgs> TasksInProgressChanged
        {
            add
            {
                tasksInProgressChangedWrapper.AddHandler(value);
            }
            remove
            {
                tasksInProgressChangedWrapper.RemoveHandler(value);
            }
        }

        private void IncreaseTasksInProgress(int amount)
        {
            // Interlocked.Add returns the updated value, so each event carries the count as it
            // stood right after this change rather than a value read again later.
            int count = Interlocked.Add(ref tasksInProgress, amount);
            tasksInProgressChangedWrapper.Raise(this, new TasksInProgressChangedEventArgs(count));
        }

        private void DecreaseTasksInProgress(int amount)
        {
            // Subtracts by adding the negated amount; an amount of 0 still raises the event with
            // an unchanged count.
            int count = Interlocked.Add(ref tasksInProgress, amount * -1);
            tasksInProgressChangedWrapper.Raise(this, new TasksInProgressChangedEventArgs(count));
        }

        /// <summary>
        /// Adds the two-way synchronization task for the special two-way folder once; it does
        /// nothing when the feature is off or a root for that remote folder already exists.
        /// </summary>
        public void AddDefaultBackupTaskIfNecessary()
        {
            if (featureSet.TwowaySyncAvailable)
            {
                try
                {
                    IBardVisualRemotePath remotePath = userQueries.GetSpecialFolder(SpecialFileType.TwoWaySync, string.Empty);
                    ISynchronizationRoot existingRoot;
                    if (syncDatabase.TryToGetRootNode(remotePath, out existingRoot))
                    {
                        return;
                    }
                    string fileName = remotePath.GetFileName();
                    // Without an override, the local folder is the profile directory combined with
                    // the remote folder's name, so a remote folder named Sync maps to
                    // ProfileDir\Sync; a non-empty override path is used as is.
                    IBardLocalPath localPath = string.IsNullOrEmpty(profileConfiguration.OverrideProfileSyncPath) ? IBardLocalPath.Wrap(userContext.ProfileDirPath).Combine(fileName) : IBardLocalPath.Wrap(profileConfiguration.OverrideProfileSyncPath);
                    FileUtils.CreateDirectoryIfNotExists(localPath.FullPath);
                    using (IFileSystemHandle fsh = userQueries.ObtainFileSystemHandle(remotePath))
                    {
                        // Passing true for synchronizeContent makes CreateSynchronizationRoot use
                        // an empty element name, so the local folder is linked to the special
                        // folder itself instead of a new child being created under it.
                        AddFilesTwoWaySynchronizationTasks(
                            fsh, 
                            new NewFilesBackupParams(EncryptionType.UseProfileSettings, false, false, null, syncDatabase.GetDefaultFilter().Id, false), 
                            GuiProviderContext.InteractiveGui, 
                            true, 
                            new IBardLocalPath[] { localPath });
                        DefaultTwoWayLocalPath = localPath;
                    }
                }
                catch (Exception ex)
                {
                    // Any failure, including one from directory creation, is only logged; no
                    // message reaches the GUI and DefaultTwoWayLocalPath keeps its previous value.
                    Logger.WriteException(userContext, ex);
                }
            }
        }

        public void AddDatabasesBackupTasks(List<string> databaseName, NewDBBackupParams parameters, GuiProviderContext guiCtx)
        {
            // The counter is raised by the full list size; each database lowers it by one in the
            // finally block, so a full successful run returns it to where it started.
            IncreaseTasksInProgress(databaseName.Count);
            List<string> dbsAddedSuccessfull = new List<string>();
            foreach (string databaseId in databaseName)
            {
                try
                {
                    backupFeature.AddNewDatabaseBackupTask(databaseId, parameters, guiCtx);
                    dbsAddedSuccessfull.Add(databaseId);
                }
                catch (DatabaseBackupsNumberExceededException ex)
                {
                    Logger.WriteException(ex);
                    dbsAddedSuccessfull.Remove(databaseId);
                    guiDispatcher.GetGui(guiCtx).ShowErrorMessage(ex);
                    // Lowers the counter for databases that will be skipped by the break; with 5
                    // databases and the third failing, two earlier iterations leave 3, this call
                    // subtracts 5 - 2 - 1 = 2 and the finally subtracts the last 1.
                    DecreaseTasksInProgress(databaseName.Count - dbsAddedSuccessfull.Count - 1);
                    break;
                }
                finally
                {
                    DecreaseTasksInProgress(1);
                }
            }
            // Immediate synchronization starts only after all tasks are added, and only for
            // databases added before any limit error stopped the loop.
            foreach (string dbName in dbsAddedSuccessfull)
            {
                backupFeature.SynchronizeNow(parameters.ServerName, dbName, null, guiCtx);
            }
        }
        public void AddDatabasesBackupTasksWithGUI(DBBackupData data, GuiProviderContext guiCtx)
        {
            // Throws before any window is shown when the SQL Server backup feature is disabled.
            if (!backupFeature.Enabled)
            {
                throw new NotSupportedException(StringResources.GetString(1875342496));
            }
            guiDispatcher.GetGui(guiCtx).ShowDatabaseBackupWizardWindow(data);
        }

        /// <summary>
        /// Runs in two independent phases: a remote recovery operation for the path, then removal
        /// from local synchronization; a failure in the first phase is shown but does not prevent
        /// the second.
        /// </summary>
        public void DisableBackup(IBardVisualRemotePath remotePath, GuiProviderContext guiCtx)
        {
            try
            {
                using (IFileSystemHandle fsh = userQueries.ObtainFileSystemHandle(remotePath))
                {
                    userActions.RunRemoteOperation(fsh, new SyncRecoveryHandler(connector, actionsFactory, syncDatabase, userQueries), guiCtx);
                }
            }
            catch (Exception ex)
            {
                Logger.WriteException(userContext, ex);
                guiDispatcher.GetGui(guiCtx).ShowErrorMessage(ex);
            }
            try
            {
                // The subtree lock keeps other operations on this remote subtree out while the
                // root, its credentials and its database entries are removed.
                using (handlesManager.AcquireSubtreeOperationLock(remotePath))
                {
                    ISynchronizationRoot parentRoot = syncDatabase.FindParentRootNode(remotePath);
                    // Only when the path is itself a synchronization root is it taken off the
                    // background manager and its stored credentials deleted; a path inside a root
                    // is only removed from the synchronization database.
                    if (parentRoot.TargetRemotePath == remotePath)
                    {
                        synchronizationManager.RemoveSynchronizationRoot(parentRoot.LocalPath, false);
                        if (parentRoot.CredentialsId.HasValue)
                        {
                            // Credentials are deleted only if the store still holds an entry for
                            // the id.
                            if (credentialsStorage.TryFindCredentials(parentRoot.CredentialsId.Value) != null)
                            {
                                credentialsStorage.DeleteCredentials(parentRoot.CredentialsId.Value);
                            }
                        }
                    }
                    syncDatabase.RemoveFromSynchronization(remotePath);
                }
            }
            catch (ElementNotFoundException ex)
            {
                // A missing element is logged without a GUI message; every other failure is both
                // logged and shown.
                Logger.WriteException(userContext, ex);
            }
            catch (Exception ex)
            {
                Logger.WriteException(userContext, ex);
                guiDispatcher.GetGui(guiCtx).ShowErrorMessage(ex);
            }
        }
        /// <summary>
        /// Backup requires the BackupAvailable feature; synchronizeContent is false, so each local
        /// path gets its own child element named after it under the target parent.
        /// </summary>
        public void AddFilesBackupTasks(IFileSystemHandle targetParent, NewFilesBackupParams parameters, GuiProviderContext guiCtx, params IBardLocalPath[] localPaths)
        {
            if (!featureSet.BackupAvailable)
            {
                throw new NotSupportedException(StringResources.GetString(1875342477));
            }
            AddSynchronizationTasks(
                targetParent,
                parameters,
                guiCtx,
                new BackupUploadStrategy(this, parameters),
                false,
                localPaths);
        }
        /// <summary>
        /// No feature check is made here; AddDefaultBackupTaskIfNecessary checks
        /// TwowaySyncAvailable before calling it.
        /// </summary>
        public void AddFilesTwoWaySynchronizationTasks(IFileSystemHandle targetParent, NewFilesBackupParams parameters, GuiProviderContext guiCtx, bool synchronizeContent, params IBardLocalPath[] localPaths)
        {
            AddSynchronizationTasks(
                targetParent,
                parameters,
                guiCtx,
                new TwoWaySyncUploadStrategy(this, parameters),
                synchronizeContent,
                localPaths);
        }

        /// <summary>
        /// Processes each local path in turn, creating the remote and local synchronization root
        /// through the given strategy, then applying schedule and filter and registering the root
        /// with the synchronization manager.
        /// </summary>
        private void AddSynchronizationTasks(
            IFileSystemHandle targetParent,
            NewFilesBackupParams parameters,
            GuiProviderContext guiCtx,
            UploadStrategy op,
            bool synchronizeContent,
            params IBardLocalPath[] localPaths)
        {
            // Starts at the number of paths; it is lowered only when a path reaches the inner
            // finally, so whatever remains is handed back by the outer finally.
            int processingBarNumber = localPaths != null ? localPaths.Count() : 0;
            IncreaseTasksInProgress(processingBarNumber);
            UploadOverwriteDecisionProvider decisionProvider = new UploadOverwriteDecisionProvider(guiDispatcher);
            try
            {
                // Keeps a processing bar on the GUI for the whole loop and releases it when the
                // using block ends.
                using (IDisposable d = General.ProcessingBarGuiKeeper(guiDispatcher.GetGui(guiCtx)))
                {
                    foreach (IBardLocalPath localPath in localPaths)
                    {
                        using (ISourceConnection sourceConnection = sourceAccessManager.CreateConnection(localPath))
                        {
                            // A path rejected by the default filter skips the inner try, so its
                            // count is returned by the outer finally; with 3 paths and the first
                            // rejected, the loop lowers the counter by 2 and the outer finally by
                            // the remaining 1.
                            if (!syncDatabase.GetDefaultFilter().Allow(localPath, sourceConnection.GetInfo(localPath)))
                            {
                                guiDispatcher.GetGui(guiCtx).ShowMessage(Resource.UAF_ElementBackupForbiddenByFilter);
                                continue;
                            }
                            try
                            {
                                bool ok = CreateSynchronizationRoot(targetParent.GetContents(), targetParent.GetRemotePath(), localPath, decisionProvider, parameters, sourceConnection, guiCtx, op, synchronizeContent);
                                if (!ok)
                                {
                                    // A false result (user cancelled or declined the overwrite, or
                                    // the connection was lost) ends the whole batch; the inner and
                                    // outer finally blocks still bring the counter back to its
                                    // starting value.
                                    return;
                                }
                                // GetRootNode can return null, in which case no schedule, filter
                                // or background registration is applied for this path.
                                ISynchronizationRoot newRoot = syncDatabase.GetRootNode(localPath);
                                if (newRoot != null)
                                {
                                    if (parameters.ScheduleId.HasValue)
                                    {
                                        syncDatabase.SetSchedule(newRoot, parameters.ScheduleId.Value);
                                    }
                                    if (parameters.FilterId.HasValue)
                                    {
                                        syncDatabase.SetFilter(newRoot, parameters.FilterId.Value);
                                    }
                                    // Schedule and filter are stored before the root is handed to
                                    // the synchronization manager, so it starts with the requested
                                    // settings.
                                    synchronizationManager.AddSynchronizationRoot(localPath, true, op.GetSynchronizationType());
                                    if (parameters.SynchronizeNow)
                                    {
                                        userActions.SynchronizeNow(localPath, guiCtx);
                                    }
                                }
                            }
                            catch (AddToSynchronizedDirectoryException ex)
                            {
                                Logger.WriteException(userContext, ex);
                                guiDispatcher.GetGui(guiCtx).PostBackgroundMessage(ex, CollectedError.Subsystem.Backup);
                                // Adding inside a synchronized directory and overwriting
                                // synchronized elements are rethrown and end the batch; the
                                // remaining handled exceptions are only posted and the loop moves
                                // on to the next path.
                                throw;
                            }
                            catch (OverwriteSynchronizedElementsException ex)
                            {
                                Logger.WriteException(userContext, ex);
                                guiDispatcher.GetGui(guiCtx).PostBackgroundMessage(ex, CollectedError.Subsystem.Backup);
                                throw;
                            }
                            catch (TargetFolderContainsSynchronizedElementsException ex)
                            {
                                Logger.WriteException(userContext, ex);
                                guiDispatcher.GetGui(guiCtx).PostBackgroundMessage(ex, CollectedError.Subsystem.Backup);
                            }
                            catch (EncryptionKeyNotFound ex)
                            {
                                Logger.WriteException(userContext, ex);
                                guiDispatcher.GetGui(guiCtx).PostBackgroundMessage(ex, CollectedError.Subsystem.Backup);
                            }
                            catch (System.IO.IOException ex)
                            {
                                Logger.WriteException(userContext, ex);
                                guiDispatcher.GetGui(guiCtx).PostBackgroundMessage(ex, CollectedError.Subsystem.Backup);
                            }
                            catch (SynchronizationSubtreeIsLockedException ex)
                            {
                                Logger.WriteException(userContext, ex);
                                guiDispatcher.GetGui(guiCtx).PostBackgroundMessage(ex, CollectedError.Subsystem.Backup);
                            }
                            catch (FolderContainsSynchronizedElementsException ex)
                            {
                                Logger.WriteException(userContext, ex);
                                guiDispatcher.GetGui(guiCtx).PostBackgroundMessage(ex, CollectedError.Subsystem.Backup);
                            }
                            finally
                            {
                                processingBarNumber--;
                                DecreaseTasksInProgress(1);
                            }
                        }
                    }
                }
            }
            finally
            {
                // Returns the count for paths that never reached the inner finally, whether
                // skipped by the filter, left after an early return, or left by an exception.
                DecreaseTasksInProgress(processingBarNumber);
            }
        }

        /// <summary>
        /// Validates the target under a subtree lock and then either creates a new remote element,
        /// links an existing folder, renames a clashing element or takes over an existing one;
        /// returns false when the user cancels or the server cannot be reached.
        /// </summary>
        private bool CreateSynchronizationRoot(IDirectory existingParent, IBardVisualRemotePath virtualParentPath, IBardLocalPath localPath, UploadOverwriteDecisionProvider decisionProvider, NewFilesBackupParams nfbp, ISourceConnection sourceConnection, GuiProviderContext guiCtx, UploadStrategy op, bool customName)
        {
            string newElemName = localPath.GetFileName();
            if (customName)
            {
                // With customName the target is built from the parent with an empty name, so the
                // local path is linked to the existing parent folder rather than to a child with
                // the local name.
                newElemName = string.Empty;
            }
            IBardVisualRemotePath targetRemotePath = virtualParentPath.Combine(newElemName);
            using (ISynchronizationDatabaseSubtreeHandle sdsh = handlesManager.AcquireSubtreeOperationLock(targetRemotePath))
            {
                // Recovery info is registered before any check; each explicit rejection below
                // removes it before throwing or returning.
                ICrashRecoveryInfo cri = op.CreateRecoveryInfo(sdsh, localPath, customName);
                ICrashRecoveryInfoHandle recoveryInfoHandle = crashRecoveryManager.Register(cri);
                IFileSystemElement existingElement = existingParent.GetChildIfExists(newElemName);
                bool overwriteOperation = existingElement != null;
                // Inside a synchronized parent, adding is allowed only when the parent is a
                // two-way root whose own parent is not a two-way root.
                if (existingParent.IsSynchronized && userQueries.IsSynchronized(virtualParentPath))
                {
                    if (!IsTwoWaySynchronizationRoot(virtualParentPath))
                    {
                        recoveryInfoHandle.Remove();
                        throw new AddToSynchronizedDirectoryException();
                    }
                    else if (IsTwoWaySynchronizationRoot(virtualParentPath.GetParent()))
                    {
                        recoveryInfoHandle.Remove();
                        throw new AddToSynchronizedDirectoryException();
                    }
                }
                // An existing element with the same name that is already synchronized is never
                // overwritten.
                if (existingElement != null && existingElement.IsSynchronized)
                {
                    recoveryInfoHandle.Remove();
                    throw new OverwriteSynchronizedElementsException();
                }
                var allSynchronizationRoots = syncDatabase.GetRootElements();
                foreach (ISynchronizationRoot syncRoot in allSynchronizationRoots)
                {
                    // Rejects any local path that contains an existing root, equals one, or
                    // targets the same remote path; for example, adding C:\Data while C:\Data\Docs
                    // is already a root fails here.
                    if (localPath.IsAncestorOf(syncRoot.LocalPath) || syncRoot.LocalPath == localPath || syncRoot.TargetRemotePath == targetRemotePath)
                    {
                        recoveryInfoHandle.Remove();
                        throw new FolderContainsSynchronizedElementsException();
                    }
                }
                if (!existingParent.HasWritePrivilege)
                {
                    recoveryInfoHandle.Remove();
                    throw new NoWritePrivilageException(virtualParentPath.FullPath);
                }
                // A parent shared with write privilege cannot also be used as a synchronization
                // target.
                if (existingParent.DatabaseId != null && remoteDataProvider.IsSharedWithWritePrivilege(existingParent.DatabaseId.Value))
                {
                    recoveryInfoHandle.Remove();
                    throw new ConcurrentSharingAndSynchronizationException();
                }
                // Plain new element: nothing with this name exists and no link to the parent was
                // requested.
                if (!overwriteOperation && !customName)
                {
                    CreateRemoteRootElement(existingParent, localPath, nfbp, sdsh, sourceConnection, op);    
                }
                else
                {
                    // Before linking or overwriting, the target subtree must not already contain
                    // synchronized elements.
                    if (pathCoordinator.IsSubtreeSynchronized(targetRemotePath))
                    {
                        recoveryInfoHandle.Remove();
                        throw new TargetFolderContainsSynchronizedElementsException();
                    }
                    if (customName)
                    {
                        // Linking uses the parent's own id: a parent that is already synchronized
                        // is attached as a two-way root, otherwise it is registered as a new root
                        // on the server.
                        long newId = existingParent.DatabaseId.Value;
                        if (existingParent.IsSynchronized)
                        {
                            op.AttachTwoWayRoot(newId);
                        }
                        else
                        {
                            op.AddSynchronizationRootRemote(newId);
                        }
                        op.RegisterSynchronizationRoot(sdsh, localPath, sourceConnection, existingParent.DatabaseId);
                    }
                    else
                    {
                        bool overwrite = decisionProvider.ShouldOverwrite(guiCtx, targetRemotePath.FullPath);
                        // Returns false when the user cancels, or refuses the overwrite without
                        // choosing a new name.
                        if (decisionProvider.UserCancelled || (!overwrite && !decisionProvider.ShouldChangeName))
                        {
                            recoveryInfoHandle.Remove();
                            return false;
                        }
                        bool existingRootOnServer = false;
                        // On rename, the existing remote element gets a fresh name from its
                        // parent, then a new element with the local name is created in its place.
                        if (decisionProvider.ShouldChangeName)
                        {
                            using (IFileSystemHandle fsh = userQueries.ObtainFileSystemHandle(sdsh.RemotePath))
                            {
                                string newName = existingParent.CreateNewFileName(System.IO.Path.GetFileName(sdsh.RemotePath.FullPath));
                                userActions.RenameWithCymeVelWithGui(sdsh, fsh.GetInternalPath(), newName, guiCtx);
                                CreateRemoteRootElement(existingParent, localPath, nfbp, sdsh, sourceConnection, op);
                            }
                            recoveryInfoHandle.Remove();
                            return true;
                        }
                        try
                        {
                            // The server's list of synchronized roots decides whether the existing
                            // element's id is already registered there.
                            var localBackupRoots = remoteDataProvider.GetSynchronizedRoots();
                            foreach (var localRoot in localBackupRoots)
                            {
                                if (localRoot.Id == existingElement.DatabaseId.Value)
                                {
                                    existingRootOnServer = true;
                                    break;
                                }
                            }
                        }
                        catch (ConnectionLostException)
                        {
                            // A lost connection during this check returns false, which ends the
                            // calling loop.
                            return false;
                        }
                        // An element not yet a root on the server is registered remotely; one that
                        // already is keeps its remote registration, and only the local subtree
                        // entry is deleted before being created again.
                        if (!existingRootOnServer)
                        {
                            op.AddSynchronizationRootRemote(existingElement.DatabaseId.Value);
                        }
                        else
                        {
                            sdsh.DeleteIfExists();
                        }
                        op.RegisterSynchronizationRoot(sdsh, localPath, sourceConnection, existingElement.DatabaseId);
                    }
                }
                recoveryInfoHandle.Remove();
            }
            return true;
        }

        /// <summary>
        /// Thin wrapper over the user queries service, used twice in CreateSynchronizationRoot for
        /// the parent and its parent.
        /// </summary>
        private bool IsTwoWaySynchronizationRoot(IBardVisualRemotePath rootPath)
        {
            return userQueries.IsTwoWaySynchronizationRoot(rootPath);
        }

        /// <summary>
        /// Creates the remote element for a local path, captures the id the server assigns, then
        /// registers that id as a root remotely and locally through the strategy.
        /// </summary>
        private void CreateRemoteRootElement(IDirectory existingParent, IBardLocalPath localPath, NewFilesBackupParams nfbp, ISynchronizationDatabaseSubtreeHandle sdsh, ISourceConnection sourceConnection, UploadStrategy op)
        {
            LocalElementStatus localStatus = sourceConnection.GetStatus(localPath);
            IRemoteAction addRemoteAction;
            // Stays -1 unless the action's IdAssigned event fires before the strategy calls below
            // use it.
            long newId = -1L;
            // Only a local folder becomes a new remote folder; any other status gets an empty file
            // entry created through CreateEmptyDamagedFileAction.
            if (localStatus == LocalElementStatus.Folder)
            {
                IAddRemoteAction addRemoteActionTyped = actionsFactory.CreateAddNewFolderAction(existingParent.DatabaseId.Value, localPath.GetFileName(), nfbp.EncryptionType);
                EventHandler<IdAssignedEventArgs> handler = (obj, args) =>
                    {
                        newId = args.Id;
                    };
                addRemoteActionTyped.IdAssigned += handler;
                addRemoteAction = addRemoteActionTyped;
            }
            else
            {
                IAddRemoteAction addRemoteActionTyped = actionsFactory.CreateEmptyDamagedFileAction(existingParent.DatabaseId.Value, localPath.GetFileName(), nfbp.EncryptionType);
                EventHandler<IdAssignedEventArgs> handler = (obj, args) =>
                {
                    newId = args.Id;
                };
                addRemoteActionTyped.IdAssigned += handler;
                addRemoteAction = addRemoteActionTyped;
            }
            // newId is read after the session is disposed, so these steps rely on IdAssigned
            // having been raised while PerformAction ran.
            using (IRemoteActionSession session = connector.CreateSingleActionSession())
            {
                session.PerformAction(addRemoteAction);
            }
            op.AddSynchronizationRootRemote(newId);
            op.RegisterSynchronizationRoot(sdsh, localPath, sourceConnection, newId);
        }
        /// <summary>
        /// Removes each task by its kind, counting one processed item per list entry in the same
        /// way as AddSynchronizationTasks.
        /// </summary>
        public void RemoveBackupTasks(List<IBackupTask> tasks, GuiProviderContext guiCtx)
        {
            int processingBarCount = tasks.Count;
            IncreaseTasksInProgress(processingBarCount);
            IBackupTask currentTask = null;
            try
            {
                foreach (var bkTask in tasks)
                {
                    currentTask = bkTask;
                    try
                    {
                        // Null entries are skipped but still lower the counter in the finally
                        // block.
                        if (currentTask != null)
                        {
                            // Both checks run, so a task implementing both interfaces is removed
                            // as a database task and as a synchronization root.
                            if (currentTask is IDatabaseBackupTask)
                            {
                                backupFeature.RemoveDatabaseBackupTask(currentTask as IDatabaseBackupTask);
                            }

                            if (currentTask is ISynchronizationRoot)
                            {
                                DisableBackup((currentTask as ISynchronizationRoot).TargetRemotePath, guiCtx);
                            }
                        }
                    }
                    finally
                    {
                        processingBarCount--;
                        DecreaseTasksInProgress(1);
                    }
                }
            }
            finally
            {
                // Returns any count left when an exception stops the loop early.
                DecreaseTasksInProgress(processingBarCount);
            }
        }

        /// <summary>
        /// Stores, replaces or clears the credentials of a synchronization root, keeping the root
        /// object, the synchronization database and the credentials store in step.
        /// </summary>
        public void UpdateTaskCredentials(ISynchronizationRoot synchronizationRoot, Credentials credentials)
        {
            if (credentials != null)
            {
                if (synchronizationRoot.CredentialsId != null)
                {
                    if (credentialsStorage.TryFindCredentials(synchronizationRoot.CredentialsId.Value) != null)
                    {
                        // Existing stored credentials are overwritten under the same id, so the
                        // database needs no update.
                        credentialsStorage.SaveCredential(credentials, synchronizationRoot.CredentialsId.Value);
                        return;
                    }
                }
                // Without a stored entry, the credentials are saved under a new id, which is
                // written to the database under a write lock and then to the root object.
                int credentialsId = credentialsStorage.SaveCredential(credentials);
                using (var writeLock = syncDatabase.GetDatabaseWriteLock(false)) 
                {
                    syncDatabase.UpdateCredentialsId(synchronizationRoot, credentialsId, writeLock);
                    synchronizationRoot.CredentialsId = credentialsId;
                }
            }
            else
            {
                // Clearing: the database reference is removed first, then the stored entry if it
                // still exists, and finally the id on the root object.
                if (synchronizationRoot.CredentialsId != null)
                {
                    using (var writeLock = syncDatabase.GetDatabaseWriteLock(false))
                    {
                        syncDatabase.UpdateCredentialsId(synchronizationRoot, null, writeLock);
                    }
                    if (credentialsStorage.TryFindCredentials(synchronizationRoot.CredentialsId.Value) != null)
                    {
                        credentialsStorage.DeleteCredentials(synchronizationRoot.CredentialsId.Value);
                    }
                    synchronizationRoot.CredentialsId = null;
                }
            }
        }
        /// <summary>
        /// Adds a scheduled backup of a network location, opening the source with the given user
        /// name and password and optionally storing them for later runs.
        /// </summary>
        public void AddNetworkLocationBackupTask(IFileSystemHandle targetParent, IBardLocalPath localPath, NewNetworkLocationBackupParams parameters, GuiProviderContext guiCtx)
        {
            if (!featureSet.NetworkLocationAvailable)
            {
                throw new NotSupportedException(StringResources.GetString(1875342546));
            }
            IncreaseTasksInProgress(1);
            UploadOverwriteDecisionProvider decisionProvider = new UploadOverwriteDecisionProvider(guiDispatcher);
            using (IDisposable d = General.ProcessingBarGuiKeeper(guiDispatcher.GetGui(guiCtx)))
            {
                try
                {
                    int? credentialsId = null;
                    OrdinaryCredentials credentials = new OrdinaryCredentials(parameters.UserName, parameters.Password);
                    if (parameters.UseCredentials)
                    {
                        // Credentials are stored only when UseCredentials is set, although the
                        // connection below is always opened with them.
                        credentialsId = credentialsStorage.SaveCredential(credentials);
                    }
                    using (ISourceConnection sourceConnection = sourceAccessManager.CreateConnection(localPath, credentials))
                    {
                        // A source that does not exist or gives no info ends the call with an
                        // error message; the finally block still lowers the counter.
                        if (!sourceConnection.Exists(localPath) || sourceConnection.GetInfo(localPath) == null)
                        {
                            guiDispatcher.GetGui(guiCtx).ShowErrorMessage(new Exception(Resource.SourceLocationNotExisiting));
                            return;
                        }
                        if (!syncDatabase.GetDefaultFilter().Allow(localPath, sourceConnection.GetInfo(localPath)))
                        {
                            guiDispatcher.GetGui(guiCtx).ShowMessage(Resource.UAF_ElementBackupForbiddenByFilter);
                            return;
                        }
                        // Network locations always use the backup strategy and never link to the
                        // parent, so the local name becomes a new child of the target parent.
                        bool ok = CreateSynchronizationRoot(targetParent.GetContents(), targetParent.GetRemotePath(), localPath, decisionProvider, parameters, sourceConnection, guiCtx, new BackupUploadStrategy(this, parameters), false);
                        if (!ok)
                        {
                            return;
                        }
                        ISynchronizationRoot newRoot = syncDatabase.GetRootNode(localPath);
                        if (newRoot != null)
                        {
                            if (parameters.ScheduleId.HasValue)
                            {
                                syncDatabase.SetSchedule(newRoot, parameters.ScheduleId.Value);
                            }
                            if (parameters.FilterId.HasValue)
                            {
                                syncDatabase.SetFilter(newRoot, parameters.FilterId.Value);
                            }
                            synchronizationManager.AddSynchronizationRoot(localPath, true, SynchronizationType.FileSystemBackup);
                            // The stored credentials id is attached only after the root exists and
                            // is registered with the synchronization manager.
                            if (credentialsId.HasValue)
                            {
                                using (var writeLock = syncDatabase.GetDatabaseWriteLock(false))
                                {
                                    syncDatabase.UpdateCredentialsId(newRoot, credentialsId, writeLock);
                                }
                            }
                            if (parameters.SynchronizeNow)
                            {
                                userActions.SynchronizeNow(localPath, guiCtx);
                            }
                        }
                    }
                }
                catch (AddToSynchronizedDirectoryException ex)
                {
                    Logger.WriteException(userContext, ex);
                    guiDispatcher.GetGui(guiCtx).PostBackgroundMessage(ex, CollectedError.Subsystem.Backup);
                    throw;
                }
                catch (OverwriteSynchronizedElementsException ex)
                {
                    Logger.WriteException(userContext, ex);
                    guiDispatcher.GetGui(guiCtx).PostBackgroundMessage(ex, CollectedError.Subsystem.Backup);
                    throw;
                }
                catch (TargetFolderContainsSynchronizedElementsException ex)
                {
                    Logger.WriteException(userContext, ex);
                    guiDispatcher.GetGui(guiCtx).PostBackgroundMessage(ex, CollectedError.Subsystem.Backup);
                }
                catch (EncryptionKeyNotFound ex)
                {
                    Logger.WriteException(userContext, ex);
                    guiDispatcher.GetGui(guiCtx).PostBackgroundMessage(ex, CollectedError.Subsystem.Backup);
                }
                catch (System.IO.IOException ex)
                {
                    Logger.WriteException(userContext, ex);
                    guiDispatcher.GetGui(guiCtx).PostBackgroundMessage(ex, CollectedError.Subsystem.Backup);
                }
                catch (SynchronizationSubtreeIsLockedException ex)
                {
                    Logger.WriteException(userContext, ex);
                    guiDispatcher.GetGui(guiCtx).PostBackgroundMessage(ex, CollectedError.Subsystem.Backup);
                }
                finally
                {
                    // Balances the single increment made at the start, whichever path leaves the
                    // try block.
                    DecreaseTasksInProgress(1);
                }
            }
        }

        /// <summary>
        /// Registers roots as two-way synchronization: remote calls use the two-way actions and
        /// local roots are created without a schedule.
        /// </summary>
        private sealed class TwoWaySyncUploadStrategy : UploadStrategy
        {
            public TwoWaySyncUploadStrategy(TaskManagementFacade tf, NewFilesBackupParams nfbp)
                : base(tf, nfbp)
            {
            }
            /// <summary>
            /// Used when linking to a parent folder that is already synchronized.
            /// </summary>
            public override void AttachTwoWayRoot(long folderId)
            {
                IRemoteAction remoteAction = facade.actionsFactory.AttachTwoWaySynchronizationRootAction(folderId);
                using (IRemoteActionSession session = facade.connector.CreateSingleActionSession())
                {
                    session.PerformAction(remoteAction);
                }
            }
            public override void AddSynchronizationRootRemote(long folderId)
            {
                IRemoteAction remoteAction = facade.actionsFactory.CreateAddTwoWaySynchronizationRootAction(folderId);
                using (IRemoteActionSession session = facade.connector.CreateSingleActionSession())
                {
                    session.PerformAction(remoteAction);
                }
            }
            public override ICrashRecoveryInfo CreateRecoveryInfo(ISynchronizationDatabaseSubtreeHandle sdsh, IBardLocalPath localPath, bool customName)
            {
                return new SynchronizationToIBardRecoveryInfo(sdsh, localPath, backupParameters.CompressPackages, backupParameters.ForceVSS, customName);
            }
            public override void RegisterSynchronizationRoot(ISynchronizationDatabaseSubtreeHandle sdsh, IBardLocalPath localPath, ISourceConnection sourceConnection, long? ancestorId)
            {
                // Passes null for the schedule and true for the final flag, where the backup
                // strategy passes ScheduleId and false.
                sdsh.Create(localPath, sourceConnection.GetInfo(localPath), new RemoteFileDescription(backupParameters.EncryptionType, backupParameters.CompressPackages, false), backupParameters.ForceVSS, ancestorId, null, null, true);
            }
            public override SynchronizationType GetSynchronizationType()
            {
                return SynchronizationType.LocalSynchronization;
            }
        }

        /// <summary>
        /// Registers roots as scheduled backups; it requires backupParameters.ScheduleId to have a
        /// value, since CreateRecoveryInfo and AddSynchronizationRootRemote read .Value.
        /// </summary>
        private sealed class BackupUploadStrategy : UploadStrategy
        {
            public BackupUploadStrategy(TaskManagementFacade tf, NewFilesBackupParams nfbp)
                : base(tf, nfbp)
            {
            }
            public override void RegisterSynchronizationRoot(ISynchronizationDatabaseSubtreeHandle sdsh, IBardLocalPath localPath, ISourceConnection sourceConnection, long? ancestorId)
            {
                sdsh.Create(localPath, sourceConnection.GetInfo(localPath), new RemoteFileDescription(backupParameters.EncryptionType, backupParameters.CompressPackages, false), backupParameters.ForceVSS, ancestorId, backupParameters.ScheduleId, null, false);
            }
            public override ICrashRecoveryInfo CreateRecoveryInfo(ISynchronizationDatabaseSubtreeHandle sdsh, IBardLocalPath localPath, bool customName)
            {
                return new BackupToIBardRecoveryInfo(sdsh, localPath, backupParameters.CompressPackages, backupParameters.ForceVSS, backupParameters.ScheduleId.Value);
            }
            public override SynchronizationType GetSynchronizationType()
            {
                return SynchronizationType.FileSystemBackup;
            }
            public override void AddSynchronizationRootRemote(long folderId)
            {
                ISynchronizationDatabase rdb = facade.syncDatabase;
                IRSyncConnector rsc = facade.connector;
                IActionsAbstractFactory factory = facade.actionsFactory;
                IScheduler scheduler = facade.taskScheduler;
                // The server action receives the schedule's name, looked up from the local
                // database by id.
                string scheduleName = rdb.GetScheduleName(backupParameters.ScheduleId.Value);
                IAddSynchronizationRootAction addRootAction = factory.CreateAddSynchronizationRootAction(folderId, rsc.Sid, scheduleName);
                try
                {
                    using (IRemoteActionSession session = rsc.CreateSingleActionSession())
                    {
                        session.PerformAction(addRootAction);
                    }
                }
                catch (ScheduleNotFoundException)
                {
                    // When the server does not know the schedule, the local schedule with the same
                    // name is persisted through the scheduler and the same action is performed
                    // once more.
                    var scheduleDescriptors = rdb.GetSchedulesDescriptors();
                    var scheduleDescriptor = scheduleDescriptors.FirstOrDefault(t => t.Name == scheduleName);
                    var schedule = scheduler.GetSchedule(scheduleDescriptor.ProfileId);
                    scheduler.Persist(schedule);
                    using (IRemoteActionSession session = rsc.CreateSingleActionSession())
                    {
                        session.PerformAction(addRootAction);
                    }
                }
            }
        }
        /// <summary>
        /// Strategy shared by both upload kinds, holding the owning facade and the parameters of
        /// the request so subclasses can reach its private services.
        /// </summary>
        private abstract class UploadStrategy
        {
            protected readonly TaskManagementFacade facade;
            protected readonly NewFilesBackupParams backupParameters;
            protected UploadStrategy(TaskManagementFacade tf, NewFilesBackupParams nfbp)
            {
                facade = tf;
                backupParameters = nfbp;
            }
            /// <summary>
            /// Default does nothing, so only the two-way strategy acts when
            /// CreateSynchronizationRoot links to an already synchronized parent.
            /// </summary>
            public virtual void AttachTwoWayRoot(long folderId)
            { }
            public abstract void AddSynchronizationRootRemote(long folderId);
            public abstract void RegisterSynchronizationRoot(ISynchronizationDatabaseSubtreeHandle sdsh, IBardLocalPath localPath, ISourceConnection sourceConnection, long? ancestorId);
            public abstract ICrashRecoveryInfo CreateRecoveryInfo(ISynchronizationDatabaseSubtreeHandle sdsh, IBardLocalPath localPath, bool customName);
            public abstract SynchronizationType GetSynchronizationType();
        }
    }
}
