/*
 * Gives the sharing operations for one synchronized element: sharing with a user, unsharing with
 * one or all users, and reading who holds which privileges. The constructor opens a file-system
 * handle for the internal path through the user queries facade and reads the element from it, and
 * the session holds that handle until Dispose closes it. Each share or unshare call builds an
 * action from the factory, keyed by the element's database id. It hooks the action's completion
 * event to a sharing-status notification for the same path and runs the action in its own
 * single-action rsync session.
 */
using System;
using System.Collections.Generic;
using IBardCore.Communication.WebServices.Wrappers;
using IBardCoreStructure.FunctionalSubsystems.CachedFileSystem;
using IBardCoreStructure.FunctionalSubsystems.TransferTasksManagement;
using IBardCoreStructure.HighLevelLogic;
using IBardCoreStructure.HighLevelLogic.SynchronizationDatabaseWrapper;
using IBardCoreStructure.RemoteCommunication;
using IBardCoreStructure.RemoteCommunication.Actions;
using IBardCoreStructure.RemoteCommunication.Actions.Share;
using IBardCoreStructure.RemoteCommunication.RSync;
using IBardCommon.Paths;

/// <summary>
/// Перечень операций, которые можно произвести с элементом.
/// </summary>
internal sealed class FileSharingSession : MarshalByRefObject, IShareElementActions, IDisposable
{
    private readonly IRSyncConnector connector;
    private readonly InternalPath internalPath;
    private readonly IRemoteDataProvider remoteDataProvider;
    private readonly IFileSystemElement sharingElement;
    private readonly IUserQueriesFacade userQueriesFacade;
    private readonly IActionsAbstractFactory actionsAbstractFactory;
    /// <summary>
    /// This field is not readonly because Dispose clears it. Null marks a disposed session, which
    /// makes a second Dispose do nothing.
    /// </summary>
    private IFileSystemHandle fileSystemHandle;

    public FileSharingSession(InternalPath internalPath, IUserQueriesFacade userQueriesFacade, IRemoteDataProvider remoteDataProvider, IRSyncConnector connector, IActionsAbstractFactory actionsAbstractFactory )
    {
        if( internalPath == null ) throw new ArgumentNullException( "безусловного извлечения" );
        if( userQueriesFacade == null ) throw new ArgumentNullException( "фасада обмена данными" );
        if( remoteDataProvider == null ) throw new ArgumentNullException( "поставщика удаленных данных" );
        if( connector == null ) throw new ArgumentNullException( "соединения rsync" );
        if( actionsAbstractFactory == null ) throw new ArgumentNullException( "фабрики действий с элементом" );

        this.internalPath = internalPath;
        this.userQueriesFacade = userQueriesFacade;
        // The handle opened here belongs to this object and is closed by Dispose, or by the
        // database id check below if construction is refused.
        this.fileSystemHandle = this.userQueriesFacade.ObtainFileSystemHandle( internalPath );

        this.sharingElement = this.fileSystemHandle.GetElement();

        this.remoteDataProvider = remoteDataProvider;
        this.connector = connector;
        this.actionsAbstractFactory = actionsAbstractFactory;

        // Every operation dereferences DatabaseId.Value, so an element without a database id is
        // refused here. The handle is closed first because the caller never receives an object it
        // could dispose.
        if ( !this.sharingElement.DatabaseId.HasValue )
        {
            this.fileSystemHandle.Close();
            throw new System.NullReferenceException( "объект сущности synchronizationDatabaseId" );
        }
    }

    public void UnshareFileWithAllUsers()
    {
        IUnshareWithAllUsersAction unshareWithAllUsersAction = actionsAbstractFactory.CreateUnshareWithAllUsersAction( sharingElement.DatabaseId.Value );
        // The facade is notified from the action's own event, not after PerformAction returns, so
        // nothing is reported if the action never raises it.
        unshareWithAllUsersAction.FileUnsharedWithAllUsers +=
            delegate
                {
                    userQueriesFacade.NotifySharingStatusChange( this.internalPath );
                };

        // Each call opens a fresh session, and the using block disposes it even when the action
        // throws.
        using( IRemoteActionSession session = connector.CreateSingleActionSession() )
        {
            session.PerformAction( unshareWithAllUsersAction );
        }
    }

    public void UnshareFileWithUser( string loginOfUserToBeUnshared )
    {
        // The login is passed to the factory unchecked. The notification and session steps match
        // UnshareFileWithAllUsers.
        IUnshareWithUserAction unshareWithUserAction = actionsAbstractFactory.CreateUnshareWithUserAction( sharingElement.DatabaseId.Value, loginOfUserToBeUnshared );
        unshareWithUserAction.FileUnsharedWithUser +=
            delegate( object sender, FileUnsharedWithUserEventArgs e )
                {
                    userQueriesFacade.NotifySharingStatusChange( this.internalPath );
                };
        using( IRemoteActionSession session = connector.CreateSingleActionSession() )
        {
            session.PerformAction( unshareWithUserAction );
        }
    }

    public void ShareWithUser( string loginOfUserToShareWith, bool readPerm, bool writePerm )
    {
        // readPerm and writePerm go to the factory as given. Both false is not rejected here.
        IShareWithUserAction shareWithUserAction = actionsAbstractFactory.CreateShareWithUserAction( sharingElement.DatabaseId.Value, loginOfUserToShareWith, readPerm, writePerm );
        shareWithUserAction.FileSharedWithUser +=
            delegate( object sender, FileSharedWithUserEventArgs e )
                {
                    userQueriesFacade.NotifySharingStatusChange( this.internalPath );
                };
        using( IRemoteActionSession session = connector.CreateSingleActionSession() )
        {
            session.PerformAction( shareWithUserAction );
        }
    }

    public System.Collections.Generic.ICollection< IBardCoreStructure.RemoteCommunication.ISharingPrivileges > GetSharingInfo()
    {
        var resultList = new List< IBardCoreStructure.RemoteCommunication.ISharingPrivileges >();

        // The remote entries are copied into new Privileges objects rather than returned as they
        // are. The caller gets a List of one concrete type, and an empty remote collection gives
        // an empty list.
        System.Collections.Generic.ICollection< IBardCoreStructure.RemoteCommunication.ISharingPrivileges > sharingInfo = remoteDataProvider.GetSharingInfo( sharingElement.DatabaseId.Value );
        foreach( IBardCoreStructure.RemoteCommunication.ISharingPrivileges sharingInfoItem in sharingInfo )
        {
            resultList.Add(
                new IBardFileWrapper.Privileges( sharingInfoItem.UserLogin, sharingInfoItem.ReadPrivilege, sharingInfoItem.WritePrivilege )
            );
        }

        return resultList;
    }

    public IFileSystemElement SharingElement
    {
        get
        {
            return this.sharingElement;
        }
    }

    public IBardVisualRemotePath RemotePath
    {
        get
        {
            // The path is asked of the handle on each read. After Dispose the handle is null, so
            // this property may be read only while the session is open.
            return this.fileSystemHandle.GetRemotePath();
        }
    }

    /// <summary>
    /// Closes the handle once; later calls find it null and do nothing.
    /// </summary>
    public void Dispose()
    {
        if( fileSystemHandle != null )
        {
            fileSystemHandle.Close();
            fileSystemHandle = null;
        }
    }
}
