/*
 * Gathers the path checks, handle lookups, subtree locking and remote action execution that a
 * caller needs around an operation on synchronized elements. Remote sync state comes from the
 * remote data provider, remote-to-local path mapping and subtree locks come from the handles
 * manager, file-system handles come from the user queries facade, and actions run through the
 * rsync connector. Locks taken with AcquireSubtreeLocks are meant to be released by
 * ReleaseSubtreeLocks, which accepts the same pair of handles.
 */
using System;
using IBardCoreStructure.CrashRecovery;
using IBardCoreStructure.FunctionalSubsystems.CachedFileSystem;
using IBardCoreStructure.FunctionalSubsystems.TransferTasksManagement;
using IBardCoreStructure.HighLevelLogic;
using IBardCoreStructure.HighLevelLogic.SynchronizationDatabaseWrapper;
using IBardCoreStructure.RemoteCommunication;
using IBardCoreStructure.RemoteCommunication.Actions;
using IBardCoreStructure.RemoteCommunication.RSync;
using IBardCommon.Paths;
using Utils;

/// <summary>
/// Объект, обеспечивающий проверку состояния синхронизации путей, получение дескрипторов
/// элементов файловой системы, блокировку поддеревьев и выполнение удаленных действий.
/// </summary>
internal sealed class SyncPathCoordinator
{
    private readonly IRemoteDataProvider remoteDataProvider;
    private readonly ISynchronizationDatabaseHandlesManager localHandlesManager;
    private readonly IUserQueriesFacade userQueriesFacade;
    private readonly IRSyncConnector connector;

    public SyncPathCoordinator( IRemoteDataProvider remoteDataProvider, ISynchronizationDatabaseHandlesManager localHandlesManager, IUserQueriesFacade userQueriesFacade, IRSyncConnector connector )
    {
        if( remoteDataProvider == null ) throw new ArgumentNullException( "поставщика удаленных данных" );
        if( localHandlesManager == null ) throw new ArgumentNullException( "менеджера дескрипторов" );
        if( userQueriesFacade == null ) throw new ArgumentNullException( "фасада обмена данными с плагином" );
        if( connector == null ) throw new ArgumentNullException( "соединения rsync" );
        this.remoteDataProvider = remoteDataProvider;
        this.localHandlesManager = localHandlesManager;
        this.userQueriesFacade = userQueriesFacade;
        this.connector = connector;
    }


    public bool IsSubtreeSynchronized( IBardVisualRemotePath path )
    {
        // Only the remote data provider is asked; local state is not consulted.
        return this.remoteDataProvider.HasSynchronizedDescendant( path );
    }

    public bool IsParentOf( IBardVisualRemotePath parentPath, IBardVisualRemotePath childPath )
    {
        // Both remote paths are mapped to local paths and compared there with the == operator of
        // IBardLocalPath. Only a direct parent matches, so a grandchild gives false.
        IBardLocalPath parentLocalPath = this.localHandlesManager.GetLocalPath( parentPath );
        IBardLocalPath childLocalPath = this.localHandlesManager.GetLocalPath( childPath );
        return childLocalPath.GetParent() == parentLocalPath;
    }

    public bool IsChildSynchronized( IFileSystemHandle parentObjectHandle, ulong childItemId )
    {
        IFileSystemElement child = parentObjectHandle.GetContents().GetChildIfExists( childItemId );
        // A missing child and one that exists but is not synchronized both give false.
        return child != null && child.IsSynchronized;
    }

    public bool IsHandleSynchronized( IFileSystemHandle objectHandle )
    {
        return objectHandle.GetContents().IsSynchronized;
    }

    public IFileSystemHandle GetParentHandle( InternalPath path )
    {
        // The caller gets the handle the facade opens, and nothing in this class closes it.
        return this.userQueriesFacade.ObtainFileSystemHandle( path.GetParent() );
    }

    public IFileSystemHandle GetChildHandle( IFileSystemHandle parentHandle, ulong childId )
    {
        // The child's internal path is built by combining the parent's path with the child id.
        // Whether such a child exists is not checked here.
        return this.userQueriesFacade.ObtainFileSystemHandle( parentHandle.GetInternalPath().Combine( childId ) );
    }

    public void AcquireSubtreeLocks( IBardVisualRemotePath oldRelativePath, IBardVisualRemotePath newRelativePath, out ISynchronizationDatabaseSubtreeHandle synchronizationDatabaseSubtreeHandleForOldSubtree,
                                     out ISynchronizationDatabaseSubtreeHandle synchronizationDatabaseSubtreeHandleForNewSubtree, ILoggedUserContext logger )
    {
        // The old subtree is locked first, then the new one. If the second lock fails, the first
        // is disposed before the exception is rethrown, so the caller either gets both handles or
        // holds no lock.
        synchronizationDatabaseSubtreeHandleForOldSubtree = this.localHandlesManager.AcquireSubtreeOperationLock( oldRelativePath );
        try
        {
            synchronizationDatabaseSubtreeHandleForNewSubtree = this.localHandlesManager.AcquireSubtreeOperationLock( newRelativePath );
        }
        catch( Exception exception )
        {
            // The failure is logged before disposal. The bare throw keeps the original stack
            // trace.
            Logger.WriteException( logger, exception );
            synchronizationDatabaseSubtreeHandleForOldSubtree.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Null handles are skipped, so this can run in a finally block with variables that were
    /// initialized to null and never filled because acquisition threw.
    /// </summary>
    public static void ReleaseSubtreeLocks( ISynchronizationDatabaseSubtreeHandle synchronizationDatabaseSubtreeHandleForOldSubtree,
                                            ISynchronizationDatabaseSubtreeHandle synchronizationDatabaseSubtreeHandleForNewSubtree )
    {
        if( synchronizationDatabaseSubtreeHandleForOldSubtree != null )
        {
            // The old handle is disposed before the new one, in the same order they were acquired.
            synchronizationDatabaseSubtreeHandleForOldSubtree.Dispose();
        }
        if( synchronizationDatabaseSubtreeHandleForNewSubtree != null )
        {
            synchronizationDatabaseSubtreeHandleForNewSubtree.Dispose();
        }
    }

    public void PerformRemoteAction( IRemoteAction remoteActionToExecute )
    {
        // The session is disposed when the action completes or throws.
        using( IRemoteActionSession session = this.connector.CreateSingleActionSession() )
        {
            session.PerformAction( remoteActionToExecute );
        }
    }
}
