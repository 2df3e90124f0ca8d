using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using CFS.Facades;
using Language;
using System.IO;
using IBardCommon;
using IBardCommon.Paths;
using IBardCore.Communication.WebServices;
using IBardCore.Communication.WebServices.Exceptions;
using IBardCoreStructure;
using IBardCoreStructure.FunctionalSubsystems;
using IBardCoreStructure.FunctionalSubsystems.CachedFileSystem;
using IBardCoreStructure.FunctionalSubsystems.Crypt;
using IBardCoreStructure.FunctionalSubsystems.CredentialsStore;
using IBardCoreStructure.FunctionalSubsystems.Exceptions;
using IBardCoreStructure.FunctionalSubsystems.LocalDBManagement;
using IBardCoreStructure.FunctionalSubsystems.LocalDBManagement.DataElements;
using IBardCoreStructure.FunctionalSubsystems.WorkingCopies;
using IBardCoreStructure.RemoteCommunication;
using IBardCoreStructure.RemoteCommunication.Exceptions;
using IBardCoreStructure.RemoteCommunication.Exceptions.CriticalExceptions;
using IBardCoreStructure.RemoteCommunication.QueryResponses;
using IBardCoreStructure.HighLevelLogic;
using IBardCoreStructure.HighLevelLogic.GUI;
using ZaldaVia.Exceptions;
using Utils;
using IBardRemoteActions.EventServer;

namespace ZaldaVia
{
    /// <summary>
    /// This Class provides an API for GUI and high-level modules to query user and file information. 
    /// It manages shell objects handle.
    /// </summary>
    public class UserQueriesFacade : MarshalByRefObject, ISimplifiedUserQueriesFacade, IUserQueriesFacade
    {
        private readonly FileSystemHandlesManager _cfsHandlesManager;
        private readonly IGuiDispatcher _guiProvider;
        /// <summary>
        /// This field holds local presentation of remote folder. 
        /// It is a collection for all synchronized items. It stores information like database id,  last modification date etc.
        /// </summary>
        private readonly ISynchronizationDatabase _synchronizationDatabase;
        private readonly ShellBrowsingManager _shellBrowsingManager;
        private readonly IRemoteDataProvider _remoteDataProvider;
        private readonly bool versioningAvailable;
        private readonly ISourceAccessManager _accessManager;
        private readonly ILoggedUserContext _loggedUserContext;
        private readonly SpringApiClient _springApiClient;

        /// <summary>
        /// Gets or sets the logged user type.
        /// </summary>
        /// <value>The type of the logged user.</value>
        public UserType LoggedUserType
        {
            get { return _loggedUserType; }

            set { _loggedUserType = value; }
        }

        private UserType _loggedUserType;

        /// <summary>
        /// Gets a value indicating whether versioning service is available.
        /// </summary>
        /// <value>
        /// 	<c>true</c> if versioning service is available; otherwise, <c>false</c>.
        /// </value>
        public bool IsVersioningAvailable
        {
            get { return versioningAvailable; }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="UserQueriesFacade"/> class.
        /// </summary>
        /// <param name="fileSystemHandlesManager">The cache file system used to access the locally cached user remote file system.</param>
        /// <param name="guiProvider">The gui provider.</param>
        /// <param name="synchronziationDatabase">The synchronzation database.</param>
        /// <param name="dataProvider">The data provider.</param>
        /// <param name="logOnInformation">The logon information rturned by user authentication operation.</param>
        /// <param name="accessManager">The access manager for external synchronization sources</param>
        /// <param name="loggedUserContext">The User Context</param>
        /// <param name="springApiClient">Api client for remote API</param>
        /// <param name="webServices">The web services consumer.</param>
        public UserQueriesFacade(FileSystemHandlesManager fileSystemHandlesManager,
            IGuiDispatcher guiProvider,
            ISynchronizationDatabase synchronziationDatabase,
            IRemoteDataProvider dataProvider,
            LogOnReturnInformation logOnInformation,
            ISourceAccessManager accessManager, ILoggedUserContext loggedUserContext,
            SpringApiClient springApiClient, IBardCore.Communication.WebServices.Consumer webServices)
        {
            // The GUI provider and handles manager fail with ArgumentNullException. The database
            // and data provider fail with ArgumentException. The other arguments are not checked.
            if (guiProvider == null)
                throw new ArgumentNullException(Resource.GuiProviderCannotBeNull);

            if (fileSystemHandlesManager == null)
                throw new ArgumentNullException(Resource.ShellCfsCannotBeNull);

            if (synchronziationDatabase == null)
                throw new ArgumentException(Resource.DatabaseLocalDBCannotBeNull);

            if(dataProvider == null)
                throw new ArgumentException(Resource.RemoteDataProviderCannotBeNull);
            _loggedUserContext = loggedUserContext;
            _springApiClient = springApiClient;
            _remoteDataProvider = dataProvider;
            _guiProvider = guiProvider;
            _cfsHandlesManager = fileSystemHandlesManager;
            _synchronizationDatabase = synchronziationDatabase;
            _accessManager = accessManager;
            _shellBrowsingManager = new ShellBrowsingManager(_cfsHandlesManager, _guiProvider);
            versioningAvailable = logOnInformation.VersioningAvailable;
            // Partner takes precedence over Corporate. A user who is neither becomes Individual.
            LoggedUserType = logOnInformation.IsPartner ? UserType.Partner : (logOnInformation.IsCorporate ? UserType.Corporate : UserType.Individual);
        }
        
        /// <summary>
        /// Gets root directory handle.
        /// </summary>
        /// <returns>The root handle.</returns>
        public IFileSystemHandle GetRootHandle()
        {
            // An empty InternalPath addresses the root directory.
            return _cfsHandlesManager.ObtainHandle(new InternalPath());
        }

        /// <summary>
        /// Gets the user's root directory handle.
        /// </summary>
        /// <returns>The handle for the creator's root directory</returns>
        public IFileSystemHandle GetUserRootHandle()
        {
            // The user folder is addressed by a fixed id rather than by a path.
            const ulong userDirectoryId = 5UL;
            InternalPath userFolder = new InternalPath(userDirectoryId);
            return _cfsHandlesManager.ObtainHandle(userFolder);
        }

        /// <summary>
        /// Gets a local path on the cymevel managed disk corresponding to the  remote path of an item within a synchronized folder.
        /// </summary>
        /// <param name="remotePath">The remote path of the file.</param>
        /// <returns>Local path corresponding to the remote path.</returns>
        public IBardLocalPath GetLocalPath(IBardVisualRemotePath remotePath)
        {
            return _synchronizationDatabase.GetLocalPath(remotePath);
        }
        /// <summary>
        ///  Determines whether remotePath has any synchronized item below.
        /// </summary>
        /// <param name="remotePath">The remote path to check.</param>
        /// <returns>
        ///   <c>true</c> if remote path has any synchronized item below; otherwise, <c>false</c>.
        /// </returns>
        public bool HasSynchronizedChildren(IBardVisualRemotePath remotePath)
        {
            // True when at least one synchronization root lies below the remote path.
            return (_synchronizationDatabase.GetSynchronizationRootChildren(remotePath).Count > 0);
        }
        /// <summary>
        /// Determines whether the specified local path is synchronized.
        /// </summary>
        /// <param name="localPath">The local path.</param>
        /// <returns>
        ///   <c>true</c> if the specified local path is synchronized; otherwise, <c>false</c>.
        /// </returns>
        public bool IsSynchronized(IBardLocalPath localPath)
        {
            // Goes through GetItemLocalStatus, so for a synchronized folder this also scans its
            // contents on disk.
            return GetItemLocalStatus(localPath).SynchronizationStatus == FileSynchronizationStatus.Synchronized;
        }

        /// <summary>
        /// Determines whether the specified remote path is synchronized.
        /// </summary>
        /// <param name="remotePath">The remote path.</param>
        /// <returns>
        ///   <c>true</c> if the specified remote path is synchronized; otherwise, <c>false</c>.
        /// </returns>
        public bool IsSynchronized(IBardVisualRemotePath remotePath)
        {
            // True if either the local database or the cached remote element reports the item as
            // synchronized. IsSynchronizedByMe checks only the local database.
            using (var handle = ObtainFileSystemHandle(remotePath))
            {
                var synchronized = _synchronizationDatabase.IsSynchronized(remotePath);
                var element = handle.GetElement(default(RefreshPriority));
                return synchronized || element.IsSynchronized;
            }
        }

        /// <summary>
        /// Determines whether [is synchronized by me] [the specified remote path].
        /// </summary>
        /// <param name="remotePath">The remote path.</param>
        /// <returns>
        ///   <c>true</c> if [is synchronized by me] [the specified remote path]; otherwise, <c>false</c>.
        /// </returns>
        public bool IsSynchronizedByMe(IBardVisualRemotePath remotePath)
        {
            return _synchronizationDatabase.IsSynchronized(remotePath);
        }

        /// <summary>
        /// Determines whether specified remote path is a synchronization root.
        /// </summary>
        /// <param name="remotePath">The remote path.</param>
        /// <returns>
        ///   <c>true</c> if specified remote path is a synchronization root otherwise, <c>false</c>.
        /// </returns>
        public bool IsSynchronizationRoot(IBardVisualRemotePath remotePath)
        {
            // DatabaseId.Value throws InvalidOperationException for an element without a database
            // id.
            using (var handle = _cfsHandlesManager.ObtainHandle(remotePath))
                return _remoteDataProvider.IsSynchronizationRoot(handle.GetElement().DatabaseId.Value);
        }

        /// <summary>
        /// Gets the two way status for a specified REMOTE path
        /// </summary>
        /// <param name="remotePath">The remote path.</param>
        /// <returns>The two way status for the specified REMOTE path</returns>
        public TwoWayStatus GetTwoWayStatus(IBardVisualRemotePath remotePath)
        {
            // A cheap substring check against Messages.Captions comes before walking the tree. The
            // walk goes up through ancestors and checks only those whose name equals a caption for
            // SyncRoot. Depth 0 means the path itself is the root. For example, Caption/x/y with
            // Caption a SyncRoot gives Descendant (depth 2). The topmost element, which has no
            // parent, is never examined.
            if (Messages.Captions.Any(s => remotePath.FullPath.Contains(s))) {
                var descendantsDepth = 0;
                var iterPath = remotePath;
                while (iterPath.GetParent() != null)
                {
                    if (Messages.Captions.Any(s => s == iterPath.GetFileName()))
                    {
                        using (var handleIter = ObtainFileSystemHandle(iterPath))
                        {
                            var parentDir = (IDirectory)handleIter.GetElement();
                            if (parentDir.FileType == SpecialFileType.SyncRoot)
                            {
                                return descendantsDepth > 0 ? TwoWayStatus.Descendant : TwoWayStatus.IsRoot;
                            }
                        }
                    }
                    descendantsDepth++;
                    iterPath = iterPath.GetParent();
                }
            }
            return TwoWayStatus.NotTwoWay;
        }

        /// <summary>
        /// Gets the two way status for a specified LOCAL path
        /// </summary>
        /// <param name="localPath">The local path.</param>
        /// <returns>The two way status for the specified LOCAL path</returns>
        public TwoWayStatus GetTwoWayStatus(IBardLocalPath localPath)
        {
            // Unsynchronized paths are never two-way. The answer otherwise depends on the nearest
            // parent root node, and IsRoot applies only when the path is that root itself.
            if (!_synchronizationDatabase.IsSynchronized(localPath))
                return TwoWayStatus.NotTwoWay;

            var root = _synchronizationDatabase.FindParentRootNode(localPath);
            if (root.LocalPath == localPath && root.TwoWaySync)
                return TwoWayStatus.IsRoot;
            if (root.TwoWaySync)
                return TwoWayStatus.Descendant;
            
            return TwoWayStatus.NotTwoWay;
        }

        /// <summary>
        /// Determines whether the specified remote path is a two-way synchronization root.
        /// </summary>
        /// <param name="remotePath">The remote path.</param>
        /// <returns>
        ///   <c>true</c> if the specified remote path is a two-way synchronization root; otherwise, <c>false</c>.
        /// </returns>
        public bool IsTwoWaySynchronizationRoot(IBardVisualRemotePath remotePath)
        {
            using (var handle = _cfsHandlesManager.ObtainHandle(remotePath))
                return _remoteDataProvider.IsTwoWaySynchronizationRoot(handle.GetElement().DatabaseId.Value);
        }

        /// <summary>
        /// Gets the remote synchronization status of the specified remote path.
        /// </summary>
        /// <param name="remotePath">The remote path.</param>
        /// <returns>
        /// <c>true</c> if remote path is in a synchronizaion root; otherwise, <c>false</c>
        /// </returns>
        public bool GetRemoteSynchronizationStatus(IBardVisualRemotePath remotePath)
        {
            using (var handle = ObtainFileSystemHandle(remotePath))
            {
                var element = handle.GetElement(default(RefreshPriority));
                // The cached element flag is tried first. Only if it is false does the remote data
                // provider get asked whether the path is a synchronization root.
                return element.IsSynchronized ? true : IsSynchronizationRoot(remotePath);
            }
        }
        
        /// <summary>
        /// Determines whether specified remote path is a database file.
        /// </summary>
        /// <param name="fileId">The file id.</param>
        /// <returns>
        ///   <c>true</c> if specified remote path is a database file otherwise, <c>false</c>.
        /// </returns>
        public bool IsDatabaseFile(long fileId)
        {
            return _remoteDataProvider.IsDatabaseFile(fileId);
        }

        /// <summary>
        /// Gets the database backup file.
        /// </summary>
        /// <param name="fileId">The file id.</param>
        /// <returns>Database backup data.</returns>
        public IRemoteDatabaseFileData GetDatabaseBackupFile(long fileId)
        {
            return _remoteDataProvider.GetDatabaseBackupFile(fileId);
        }

        /// <summary>
        /// Gets the file versions.
        /// </summary>
        /// <param name="remotePath"></param>
        /// <param name="guiCtx">The GUI ctx.</param>
        /// <returns>File versions data.</returns>
        public ICollection<IRemoteFileVersionData> GetFileVersions(IBardVisualRemotePath remotePath, GuiProviderContext guiCtx)
        {
            // A missing element is logged, shown to the user and reported as null. Other
            // exceptions propagate. The handle is disposed in every case.
            IFileSystemHandle elementHandle = null;
            try {
                elementHandle = ObtainFileSystemHandle(remotePath);
                return GetFileVersions(elementHandle.GetInternalPath());
            } catch (FileSystemElementNotFoundException e)
            {
                Logger.WriteException(_loggedUserContext, e);
                _guiProvider.GetGui(guiCtx).ShowErrorMessage(e);
                return null;
            }
            finally
            {
                if (elementHandle != null)
                    elementHandle.Dispose();
            }
        }

        /// <summary>
        /// Gets the file versions.
        /// </summary>
        /// <param name="idPath">The id path.</param>
        /// <returns>File versions data.</returns>
        public ICollection<IRemoteFileVersionData> GetFileVersions(InternalPath idPath)
        {
            ICollection<IRemoteFileVersionData> fileVersions = null;
            using (var elementHandle = ObtainFileSystemHandle(idPath)) {
                   var fileElement = elementHandle.GetElement();
                   // A directory yields null, not an empty collection.
                   if (!(fileElement is IFile))
                       return fileVersions;
                   fileVersions = _remoteDataProvider.GetFileVersions(fileElement.DatabaseId.Value);
               }
            return fileVersions;
        }

        /// <summary>
        /// Gets the database backup details.
        /// </summary>
        /// <param name="backupId">The backup id.</param>
        /// <returns>Database backup details.</returns>
        public IRemoteDatabaseBackupDetails GetDatabaseBackupDetails(long backupId)
        {
            return _remoteDataProvider.GetDatabaseBackupDetails(backupId);
        }

        /// <summary>
        /// Gets the database backup details.
        /// </summary>
        /// <param name="servName">Name of the (sql) server.</param>
        /// <param name="dbName">Name of the database.</param>
        /// <returns>Database backup details.</returns>
        public IRemoteDatabaseBackupDetails GetDatabaseBackupDetails(string servName, string dbName)
        {
            return _remoteDataProvider.GetDatabaseBackupDetails(servName, dbName);
        }

        /// <summary>
        /// Gets the database backup id.
        /// </summary>
        /// <param name="servName">Name of the serv.</param>
        /// <param name="dbName">Name of the db.</param>
        /// <returns>Id of a matching database backup , or <c>null</c> is not found any matching backup.</returns>
        public long? GetDatabaseBackupId(string servName, string dbName)
        {
            return _remoteDataProvider.GetDatabaseBackupId(servName, dbName);
        }

        /// <summary>
        /// Gets next user message.
        /// </summary>
        /// <returns>
        /// Next user message.
        /// </returns>
        public IUserMessage GetNextUserMessage()
        {
            try
            {
                // Any failure is logged and turned into a null result.
                return _remoteDataProvider.GetNextUserMessage();
            }
            catch (Exception ex)
            {
                Logger.WriteException(_loggedUserContext, ex);
            }
            return null;
        }
        /// <summary>
        /// Gets the database file synchronized element local path.
        /// </summary>
        /// <param name="remotePath">The remote path.</param>
        /// <returns>Local path for the database file.</returns>
        public string GetSynchronizedElementLocalPath(IBardVisualRemotePath remotePath)
        {
            ISynchronizedElement databaseElementData;
            if (_synchronizationDatabase.TryGetElementData(remotePath, out databaseElementData))
            {
                return databaseElementData.LocalPath.FullPath;
            }
            return null;
        }

        /// <summary>
        /// Gets the synchronization parent root node.
        /// </summary>
        /// <param name="fileId">The file id.</param>
        /// <returns>
        /// Root node id on which given id depends.
        /// </returns>
        public long? GetSynchronizationParentRootNode(long fileId)
        {
            long? result = null;
            // Walks up from the file while each item is synchronized and returns the topmost one
            // in that unbroken chain. An item without a parent is never examined, so a parentless
            // file gives null. For example, file(sync) → A(sync) → B(not synced) → C(top) returns
            // A.
            for (IRemoteFileData currentData = _remoteDataProvider.GetFile(fileId);
                currentData.IsParentSpecified;
                currentData = _remoteDataProvider.GetFile(currentData.ParentId))
            {
                if (!currentData.IsSynchronized)
                    break;
                result = currentData.Id; //Continue moving up the ladder
            }
            return result;
        }

        /// <summary>
        /// Returns the element which is synchronized
        /// </summary>
        /// <param name="path">The path.</param>
        /// <returns>Synchronized element data</returns>
        public ISynchronizedElement GetSynchronizedElement(IBardVisualRemotePath path)
        {
            if (_synchronizationDatabase.IsSynchronized(path))
            {
                return _synchronizationDatabase.GetElementData(path);
            }
            return null;
        }

        /// <summary>
        /// Adds the tree structure change listener.
        /// </summary>
        /// <param name="listener">The listener.</param>
        /// <param name="frequency">Listener wakeup frequency.</param>
        public void AddChangeListener(CacheChangedCallback listener, ListenerWakeupFrequency frequency)
        {
            _cfsHandlesManager.AddChangeListener(listener, frequency);
        }

        /// <summary>
        /// Obtains the file system handle.
        /// </summary>
        /// <param name="idPath">The id path.</param>
        /// <returns>System object representing a file or directory</returns>
        public IFileSystemHandle ObtainFileSystemHandle(InternalPath idPath)
        {
            return _cfsHandlesManager.ObtainHandle(idPath);
        }
        
        /// <summary>
        /// Obtains the file system handle.
        /// </summary>
        /// <param name="remotePath">The remote path.</param>
        /// <returns>System object representing a file or directory</returns>
        public IFileSystemHandle ObtainFileSystemHandle(IBardVisualRemotePath remotePath)
        {
            return _cfsHandlesManager.ObtainHandle(remotePath);
        }

        /// <summary>
        /// Notifies the sharing status change.
        /// </summary>
        /// <param name="idPath">The id path.</param>
        public void NotifySharingStatusChange(InternalPath idPath)
        {
            _cfsHandlesManager.NotifySharingStatusChange(idPath);
        }

        public void NotifyChangeInNotSharingParent(IBardVisualRemotePath path)
        {
            _cfsHandlesManager.NotifyChangeInNotSharingParent(path);
        }

        /// <summary>
        /// Obtains the named file system handle.
        /// </summary>
        /// <param name="referenceBase">The reference base.</param>
        /// <param name="idPath">The id path.</param>
        /// <returns>File system handle</returns>
        public IFileSystemHandle ObtainNamedHandle(IFileSystemHandleReference referenceBase, InternalPath idPath)
        {
            return _shellBrowsingManager.ReportReferenceUsage(referenceBase, idPath);
        }

        /// <summary>
        /// Closes the named handle.
        /// </summary>
        /// <param name="referenceBase">The reference base.</param>
        public void CloseNamedHandle(IFileSystemHandleReference referenceBase)
        {
            _shellBrowsingManager.ReportUnusedReference(referenceBase);
        }

        /// <summary>
        /// Gets the extended sharing status of the local element.
        /// </summary>
        /// <returns>Extended status of the element, about local path only.</returns>
        public IExtendedFileStatus GetItemLocalStatus(IBardLocalPath path)
        {
            // The source connection stays open for the whole check. A path unknown to the database
            // gets a fresh default status.
            using (var sourceConnection = _accessManager.CreateConnection(path))
            {
                ISynchronizedElement element;
                if (!_synchronizationDatabase.TryGetElementData(path, out element))
                {
                    return new ExtendedFileStatus();
                }
                // A synchronized folder is compared recursively against the cached database
                // elements below it. Any other element is compared by its own modification date.
                var isSynchronizedFolder = element is ISynchronizedFolder && element.Status == SynchronizationStatus.Synchronized;
                var foldeModified = isSynchronizedFolder &&
                                    FolderModifed(path, _synchronizationDatabase.GetAllElementBelowCached(((ISynchronizedFolder)element).RemotePath, false),
                                    sourceConnection);

                var itemModified = !isSynchronizedFolder && ItemChanged(element, path, sourceConnection);
                return new ExtendedFileStatus(ConvertStatus(element.Status), itemModified || foldeModified);
            }
        }

        /// <summary>
        /// Missing on disk or out of synchronization counts as unmodified. Dates are compared
        /// ignoring milliseconds.
        /// </summary>
        private bool ItemChanged(ISynchronizedElement element, IBardLocalPath path, ISourceConnection connection)
        {
            IFSInfo diskInfo = connection.GetInfo(path);
            if (diskInfo.Status == LocalElementStatus.NotExists)
                return false;

            if (element.Status == SynchronizationStatus.OutOfSynchronization)
                return false;

            return !element.ModificationDate.AreDatesEqualIgnoringMiliseconds(diskInfo.LastWriteTime);
        }

        /// <summary>
        /// Only items present on disk are examined, so an entry that exists only in the database
        /// does not count as a change. An item on disk with no database entry counts as a change.
        /// Out-of-sync entries are neither date-compared nor recursed into.
        /// </summary>
        private bool FolderModifed(IBardLocalPath currentItemPath, IElementsCache allDbElements, ISourceConnection connection)
        {
            IFSInfo[] filesInfo = connection.GetFiles(currentItemPath);
            for (int i = 0; i < filesInfo.Length; i++)
            {
                ISynchronizedElement fileElement;
                if (!allDbElements.TryGetElementData(filesInfo[i].LocalPath, out fileElement))
                {
                    return true;
                }

                if (fileElement.Status != SynchronizationStatus.OutOfSynchronization && !fileElement.ModificationDate.AreDatesEqualIgnoringMiliseconds(filesInfo[i].LastWriteTime))
                {
                    return true;
                }
            }
            IFSDirectoryInfo[] dirsInfo = connection.GetDirectories(currentItemPath);
            for (int i = 0; i < dirsInfo.Length; i++)
            {
                ISynchronizedElement dirElement;
                if (!allDbElements.TryGetElementData(dirsInfo[i].LocalPath, out dirElement))
                {
                    return true;
                }

                if (dirElement.Status != SynchronizationStatus.OutOfSynchronization && FolderModifed(dirsInfo[i].LocalPath, allDbElements, connection))
                {
                    return true;
                }
            }
            return false;
        }

        private static FileSynchronizationStatus ConvertStatus(SynchronizationStatus status)
        {
            // Every status other than Synchronized maps to the default FileSynchronizationStatus.
            return status == SynchronizationStatus.Synchronized ? FileSynchronizationStatus.Synchronized : default(FileSynchronizationStatus);
        }
        
        /// <summary>
        /// Gets the extended sharing status.
        /// </summary>
        /// <param name="idPath">The id path.</param>
        /// <returns>Extended status of the element, about remote path.</returns>
        public IExtendedFileStatus GetItemRemoteStatus(InternalPath idPath)
        {
            // Any failure is logged and reported as the default status instead of being thrown.
            try {
                using (var handle = ObtainFileSystemHandle(idPath)) {
                    var element=handle.GetElement();
                    return element.IsSynchronized
                               ? new ExtendedFileStatus(FileSynchronizationStatus.Synchronized, false)
                               : default(ExtendedFileStatus);
                }
            } catch (Exception ex) {
                Logger.WriteException(_loggedUserContext, ex);
                return default(ExtendedFileStatus);
            }
        }

        /// <summary>
        /// Gets the default recovery path to restore a given element.
        /// </summary>
        /// <param name="rootToRestore">The id of the element to retreive it's parent id.</param>
        /// <returns>The target directory recommended to restore a given element</returns>
        public IBardVisualRemotePath GetDefaultRecoveryPath(InternalPath rootToRestore)
        {
            IBardVisualRemotePath result = null;
            using (var handle=ObtainFileSystemHandle(rootToRestore))
            {
                result = handle.GetRemotePath();                
            }
            return result;
        }

        /// <summary>
        /// Gets the element descriptor.
        /// </summary>
        /// <param name="idPath">The id path.</param>
        /// <returns>Element descriptor</returns>
        public IExtendedElementDescriptor GetElementDescriptor(InternalPath idPath)
        {
            IExtendedElementDescriptor result = null;
            using (IFileSystemHandle handle = ObtainFileSystemHandle(idPath))
            {
                result = GetElementDescriptor(handle);
            }

            return result;
        }

        /// <summary>
        /// Gets the element descriptor.
        /// </summary>
        /// <param name="handle">The handle.</param>
        /// <returns>Element descriptor</returns>
        public IExtendedElementDescriptor GetElementDescriptor(IFileSystemHandle handle)
        {
            return GetElementDescriptor(handle.GetRemotePath(), handle.GetElement());
        }

        /// <summary>
        /// Gets the element descriptor.
        /// </summary>
        /// <param name="path">The path to the element.</param>
        /// <param name="element">The element returned by the file system handle.</param>
        /// <returns>Element descriptor</returns>
        public IExtendedElementDescriptor GetElementDescriptor(IBardVisualRemotePath path, IFileSystemElement element)
        {
            bool restorable = _synchronizationDatabase.IsSynchronized(path);
            return new ExtendedDescriptor(element, restorable);
        }

        /// <summary>
        /// Gets the account details.
        /// </summary>
        /// <value>The account details.</value>
        public ICachedItem<IAccount> AccountDetails
        {
            get { return _remoteDataProvider.AccountDetails; }
        }

        /// <summary>
        /// Gets the account info.
        /// </summary>
        /// <returns>Account info</returns>
        public IAccount GetAccountInfo()
        {
            return InvokeWithExceptionThrow(delegate { return _remoteDataProvider.AccountDetails.Value; });
        }

        /// <summary>
        /// Refreshes the account info.
        /// </summary>
        public void RefreshAccountInfo()
        {
            InvokeWithExceptionThrow(() => _remoteDataProvider.AccountDetails.ForceRefresh());
        }
        
        /// <summary>
        /// Invokes the code with exception throw.
        /// </summary>
        /// <param name="action">The action.</param>
        public void InvokeWithExceptionThrow(Action action)
        {
            // Wraps the action as a function returning null so the same exception mapping applies.
            InvokeWithExceptionThrow<Object>(() =>
                                                 {
                                                     action();
                                                     return null;
                                                 });
        }
        
        /// <summary>
        /// Invokes the code with exception throw.
        /// </summary>
        /// <typeparam name="T">Function return type</typeparam>
        /// <param name="function">The function.</param>
        /// <returns>Function result value</returns>
        public T InvokeWithExceptionThrow<T>(Func<T> function) where T : class
        {
            // Critical errors become CriticalOperationFailedException. EJB and
            // forcibly-closed-session errors are logged and become OperationFailedException. A
            // lost connection is not logged and gets its own message. All other exceptions
            // propagate unchanged.
            try {
                return function();
            } catch (CriticalException ex) {
                throw new CriticalOperationFailedException(Resource.OperationFailedCriticalExceptionMessage, ex);
            } catch (EJBException ex) {
                Logger.WriteException(_loggedUserContext, ex);
                throw new OperationFailedException(Resource.OperationFailedExceptionMessage, ex);
            } catch (SessionForciblyClosedException ex) {
                Logger.WriteException(_loggedUserContext, ex);
                throw new OperationFailedException(Resource.OperationFailedExceptionMessage, ex);
            }
            catch (ConnectionLostException ex)
            {
                throw new OperationFailedException(Resource.OperationFailedExceptionBecauseOfConnectionLostMessage, ex);
            }
        }

        /// <summary>
        /// Release all shell managed synchronized items locks.
        /// </summary>
        public void Terminate()
        {
            _shellBrowsingManager.Terminate();
            _cfsHandlesManager.Terminate();
        }

        /// <summary>
        /// Finds the root node which ignored given local path.
        /// </summary>
        /// <param name="localPath">The local path.</param>
        /// <returns></returns>
        public ISynchronizationRoot FindRootOfIgnored(IBardLocalPath localPath)
        {
            // Returns the deepest root that is an ancestor of the path, with depth taken as the
            // number of Split() parts, or null if there is none. With roots C:\A and C:\A\B, the
            // path C:\A\B\c gives C:\A\B. On equal depth the first root found is kept.
            var allRoots = _synchronizationDatabase.GetRootElements();
            ISynchronizationRoot result = null;
            int deepness = 0;
            foreach (var root in allRoots)
            {
                if (root.LocalPath.IsAncestorOf(localPath) && root.LocalPath.Split().Length > deepness)
                {
                    result = root;
                    deepness = root.LocalPath.Split().Length;
                }
            }
            return result;
        }

        /// <summary>
        /// Determines whether specified local path has an ignored parent.
        /// </summary>
        /// <param name="localPath">The local path.</param>
        /// <returns>
        ///   <c>true</c> if has an ignored parent; otherwise, <c>false</c>.
        /// </returns>
        public bool HasIgnoredParent(IBardLocalPath localPath)
        {
            // Starts at the path itself and walks up to the top. The write lock keeps the ignore
            // list stable during the walk.
            IBardLocalPath currPath = IBardLocalPath.Wrap(localPath.FullPath);
            using (_synchronizationDatabase.GetDatabaseWriteLock(true))
            {
                while (currPath != null)
                {
                    if (_synchronizationDatabase.IsIgnored(currPath))
                        return true;                    
                    currPath = currPath.GetParent();
                }
            }
            return false;
        }

        /// <summary>
        /// Determines whether the specified remote path exists.
        /// </summary>
        /// <param name="remotePath">The remote path.</param>
        /// <returns>
        ///   <c>true</c> if the specified remote path exists; otherwise, <c>false</c>.
        /// </returns>
        public bool IsExists(IBardVisualRemotePath remotePath)
        {
            // A null handle is allowed in using. Only the not-found cases handled by
            // GetFileSystemHandle yield false; other errors propagate.
            using (IFileSystemHandle handle = GetFileSystemHandle(remotePath))
            {
                return handle != null;
            }
        }

        /// <summary>
        /// Gets the file system handle. Returns null if file is not found. Does not throw any exceptions due to unaccessible or missing file.
        /// </summary>
        /// <param name="remotePath">The remote path.</param>
        /// <returns>Requested handle, or <c>null</c> if requested item doesn't exists</returns>
        public IFileSystemHandle GetFileSystemHandle(IBardVisualRemotePath remotePath)
        {
            try
            {
                return ObtainFileSystemHandle(remotePath);
            }
            catch (WebServiceFileNotFoundException)
            {
                return null;
            }
            catch (FileSystemElementNotFoundException)
            {
                return null;
            }
        }

        /// <summary>
        /// Terminates this instance without releasing lock on synchronized items (except SynchronizationDatabase locks)
        /// </summary>
        public void Shutdown()
        {
            // The handles manager is not terminated here, so locks on synchronized items are kept.
            _synchronizationDatabase.Dispose();
            _shellBrowsingManager.Terminate();
        }

        /// <summary>
        /// Create a new listing process for specified shell object
        /// </summary>
        /// <param name="reference">The reference.</param>
        /// <param name="type">The type of process to create</param>
        public WaitHandle CreateListingProcess(IFileSystemHandleReference reference, ShellListingProcessType type)
        {
            return _shellBrowsingManager.CreateListingProcess(reference, type);
        }

        /// <summary>
        /// Terminates the processes for given shell object
        /// </summary>
        /// <param name="reference">The reference.</param>
        public void TerminateListingProcesses(IFileSystemHandleReference reference)
        {
            _shellBrowsingManager.TerminateListingProcesses(reference);
        }

        /// <summary>
        /// Creates the connection.
        /// </summary>
        /// <param name="localPath">The local path.</param>
        /// <returns>File Data Source connection</returns>
        public ISourceConnection CreateConnection(IBardLocalPath localPath)
        {
            return _accessManager.CreateConnection(localPath);
        }
        /// <summary>
        /// Creates the connection.
        /// </summary>
        /// <param name="localPath">The local path.</param>
        /// <param name="credentials">The credentials.</param>
        /// <returns>
        /// File Data Source connection
        /// </returns>
        public ISourceConnection CreateConnection(IBardLocalPath localPath, Credentials credentials)
        {
            return _accessManager.CreateConnection(localPath, credentials);
        }

        /// <summary>
        /// Gets the account groups.
        /// </summary>
        /// <returns>List containing all account groups.</returns>
        public ICollection<string> GetAccountGroups()
        {
            return _remoteDataProvider.GetAccountGroups();
        }

        /// <summary>
        /// Refreshes the account groups.
        /// </summary>
        public void RefreshAccountGroups()
        {
            _remoteDataProvider.RefreshAccountGroups();
        }

        /// <summary>
        /// Gets the account subusers.
        /// </summary>
        /// <returns>List containing all subusers.</returns>
        public ICollection<string> GetAccountSubusers()
        {
            return _remoteDataProvider.GetAccountSubusers();
        }

        /// <summary>
        /// Gets all backup details from the remote server.
        /// </summary>
        /// <returns>Collection of all backup details.</returns>
        public ICollection<IRemoteDBBackupDetail> GetAllDBBackupDetails()
        {
            return _remoteDataProvider.GetAllDBBackupDetails();
        }

        /// <summary>
        /// Gets the path of the remote file with given id.
        /// </summary>
        /// <param name="fileId">The file Id.</param>
        /// <returns>Remote path of the file.</returns>
        public IBardVisualRemotePath GetFileRemotePath(Int64 fileId)
        {
            return _remoteDataProvider.GetFileRemotePath(fileId);
        }

        /// <summary>
        /// Refreshes the account subusers.
        /// </summary>
        public void RefreshAccountSubusers()
        {
            _remoteDataProvider.RefreshAccountSubusers();
        }
        
        /// <summary>
        /// Gets the permissions of requested file.
        /// </summary>
        /// <param name="handle">The handle.</param>
        /// <returns>Permissions of requested file.</returns>
        public IFilePermissions GetFilePermissions(IFileSystemHandle handle)
        {
            var element = handle.GetElement();

            // An element without a database id cannot be queried remotely.
            if (element.DatabaseId != null)
            {
                return _remoteDataProvider.GetFilePermissions(element.DatabaseId.Value);
            }
            throw new ArgumentException(Resource.GivenIdPathDoesNotResolveToAShellObject);
        }

        /// <summary>
        /// Finds the paths of the given files inside folders.
        /// </summary>
        /// <param name="where">The paths to remote folders.</param>
        /// <param name="query">The query.</param>
        /// <returns>Paths to files matching query.</returns>
        public ICollection<IBardVisualRemotePath> FindFilesIncluding(ICollection<IBardVisualRemotePath> @where, string query)
        {
            // Handles of folders kept for the search stay open until it finishes and are disposed
            // in finally. Duplicate folders, matched by database id, and folders without an id are
            // disposed at once. The first caller path for an id is the one used.
            ICollection<IBardVisualRemotePath> result;
            var folderIds = new Dictionary<Int64, IFileSystemHandle>();
            var resultFileIds = new Dictionary<Int64, IBardVisualRemotePath>();
            try
            {
                var searchResults = new List<IBardVisualRemotePath>();

                foreach (var currPath in @where)
                {
                    var currHandle = ObtainFileSystemHandle(currPath);
                    var currElement = currHandle.GetElement();
                    var elementDatabaseId = currElement.DatabaseId;

                    if (elementDatabaseId != null && !folderIds.ContainsKey(elementDatabaseId.Value))
                    {
                        folderIds.Add(elementDatabaseId.Value, currHandle);
                        resultFileIds.Add(elementDatabaseId.Value, currPath);
                    }
                    else
                    {
                        currHandle.Dispose();
                    }
                }

                var results = _remoteDataProvider.FindFilesIncluding(folderIds.Keys.ToArray(), query);

                foreach (var resultFile in results)
                {
                    // Each result's ParentId must be one of the searched folder ids, otherwise
                    // this lookup throws KeyNotFoundException.
                    searchResults.Add(resultFileIds[resultFile.ParentId].Combine(resultFile.Name));
                }
                result = searchResults;
            }
            finally
            {
                foreach (var handle in folderIds.Values)
                    handle.Dispose();
            }
            return result;
        }

        /// <summary>
        /// Gets the path to the matching special folder.
        /// </summary>
        /// <param name="specialFileType">Type of the special file.</param>
        /// <param name="parameter">The parameter.</param>
        /// <returns>Path to the root of the special folder.</returns>
        public IBardVisualRemotePath GetSpecialFolder(SpecialFileType specialFileType, string parameter)
        {
            // Names are collected from the special folder up to the top, then reversed. For
            // example, Special → Parent → Top becomes Top/Parent/Special.
            var specialFile = _remoteDataProvider.GetSpecialFolder(specialFileType, parameter);
            var parts = new List<string>();
            parts.Add(specialFile.Name);
            while (specialFile.IsParentSpecified)
            {
                specialFile = _remoteDataProvider.GetFile(specialFile.ParentId);
                parts.Add(specialFile.Name);
            }
            parts.Reverse();
            return new IBardVisualRemotePath(parts.ToArray());
        }


        /// <summary>
        /// Snapshot of an element's descriptor plus a restorable flag. The flag is true when the
        /// path is in the local synchronization database.
        /// </summary>
        [Serializable]
        public class ExtendedDescriptor : IElementDescriptor, IExtendedElementDescriptor
        {
            private readonly IElementDescriptor _baseDescriptor;
            private readonly bool _isRestorable;

            public ExtendedDescriptor(IFileSystemElement element, bool restorable)
            {
                _baseDescriptor = element.GetDescriptor();
                _isRestorable = restorable;
            }

            #region IElementDescriptor Members

            public bool IsRestorable
            {
                get { return _isRestorable; }
            }

            /// <summary>
            /// A missing size is reported as 0, so this never returns null.
            /// </summary>
            public long? FileSize
            {
                get
                {
                    var size = _baseDescriptor.FileSize;
                    return size.HasValue ? _baseDescriptor.FileSize.Value : 0;
                }
            }

            /// <summary>
            /// Missing times here and in the two properties below are reported as
            /// DateTime.MinValue, never null.
            /// </summary>
            public DateTime? CreationTime
            {
                get
                {
                    var creationTime = _baseDescriptor.CreationTime;
                    return creationTime.HasValue ? _baseDescriptor.CreationTime.Value : DateTime.MinValue;
                }
            }

            public DateTime? LastWriteTime
            {
                get {
                    var lastWriteTime = _baseDescriptor.LastWriteTime;
                    return lastWriteTime.HasValue ? _baseDescriptor.LastWriteTime.Value : DateTime.MinValue;
                }
            }

            public DateTime? LastAccessTime
            {
                get
                {
                    var lastAccessTime = _baseDescriptor.LastAccessTime;
                    return lastAccessTime.HasValue ? _baseDescriptor.LastAccessTime.Value : DateTime.MinValue;
                }
            }

            public FileAttributes Attributes
            {
                get { return _baseDescriptor.Attributes; }
            }

            public bool IsDownloadable
            {
                get { return _baseDescriptor.IsDownloadable; }
            }

            public bool IsWritable
            {
                get { return _baseDescriptor.IsWritable; }
            }

            public bool IsShared
            {
                get { return _baseDescriptor.IsShared; }
            }

            public bool IsDamaged
            {
                get { return _baseDescriptor.IsDamaged; }
            }

            public bool IsVersioned
            {
                get { return _baseDescriptor.IsVersioned; }
            }

            public EncryptionType EncryptionAlgorithm
            {
                get { return _baseDescriptor.EncryptionAlgorithm; }
            }

            public bool IsSpecialFolder
            {
                get { return _baseDescriptor.IsSpecialFolder; }
            }

            #endregion

        }
    }
}
