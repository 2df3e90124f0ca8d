/*
 * Share and unshare operations for a single file system element. The constructor opens a handle
 * for the path, resolves the element and requires it to have a database id. Each share or unshare
 * call builds a remote action keyed by that id, attaches a handler that tells the queries facade
 * the sharing status changed, and runs the action in a single-action session. GetSharingInfo reads
 * privileges from the web services. Dispose closes the handle, and deriving from
 * MarshalByRefObject lets remoting callers use the object by reference.
 */
using System;
using System.Collections.Generic;
using IBardCoreStructure.FunctionalSubsystems.CachedFileSystem;
using IBardCoreStructure.HighLevelLogic;
using IBardCoreStructure.RemoteCommunication;
using IBardCoreStructure.RemoteCommunication.Actions;
using IBardCoreStructure.RemoteCommunication.Actions.Share;
using IBardCoreStructure.RemoteCommunication.RSync;

namespace ZaldaVia
{
	internal class ShareLogic : MarshalByRefObject, IShareElementActions, IDisposable
	{
		#region Fields

		/// <summary>
		/// Not readonly, because Dispose sets it to null after closing it.
		/// </summary>
		private IFileSystemHandle _handle;

		#endregion # Fields

		#region Private fields

		private readonly IRSyncConnector _rsyncConnector;
		private readonly InternalPath _path;
		private readonly IRemoteDataProvider _webServices;
		private readonly IFileSystemElement _element;

		private readonly IUserQueriesFacade _queriesFacade;
		private readonly IActionsAbstractFactory _remoteActionsFactory;

		#endregion # Private fields

		#region Constructors

		public ShareLogic(InternalPath path, IUserQueriesFacade queriesFacade,
			IRemoteDataProvider webServices, IRSyncConnector rsyncConnector, IActionsAbstractFactory remoteActionsFactory)
		{
			if (path == null)
				throw new ArgumentNullException("path");
			if (queriesFacade == null)
				throw new ArgumentNullException("handleManager");
			if (webServices == null)
				throw new ArgumentNullException("webServices");
			if(rsyncConnector == null)
				throw new ArgumentNullException("rsyncConnector");
			if(remoteActionsFactory == null)
				throw new ArgumentNullException("remoteActionsFactory");

			_path = path;
			_queriesFacade = queriesFacade;
			// The handle is opened here and belongs to this object until Dispose is called.
			_handle = _queriesFacade.ObtainFileSystemHandle(path);
			_element = _handle.GetElement();
			_webServices = webServices;
			_rsyncConnector = rsyncConnector;
			_remoteActionsFactory = remoteActionsFactory;

			// The handle is closed before throwing, because a failed constructor returns no object
			// that a caller could dispose.
			if(!_element.DatabaseId.HasValue)
			{
				_handle.Close();
				throw new NullReferenceException("_element.DatabaseId");
			}
		}

		#endregion # Constructors

		#region Implemented methods

		public void UnshareFileWithAllUsers()
		{
			// DatabaseId has a value here because the constructor rejected elements without one.
			IUnshareWithAllUsersAction action = _remoteActionsFactory.CreateUnshareWithAllUsersAction(_element.DatabaseId.Value);
			// The handler is attached before the action runs, so the facade is notified when the
			// action raises its event.
			action.FileUnsharedWithAllUsers += (sender, e) =>
			{
				_queriesFacade.NotifySharingStatusChange(_path);
			};

			using (IRemoteActionSession session = _rsyncConnector.CreateSingleActionSession())
			{
				session.PerformAction(action);
			}
		}

		public void UnshareFileWithUser(string userLogin)
		{
			// Unshares with a single login. The notification works the same way as in
			// UnshareFileWithAllUsers.
			IUnshareWithUserAction action = _remoteActionsFactory.CreateUnshareWithUserAction(_element.DatabaseId.Value, userLogin);
			action.FileUnsharedWithUser += (sender, e) =>
			{
				_queriesFacade.NotifySharingStatusChange(_path);
			};

			using (IRemoteActionSession session = _rsyncConnector.CreateSingleActionSession())
			{
				session.PerformAction(action);
			}
		}

		public void ShareWithUser(string userLogin, bool read, bool write)
		{
			// The read and write flags are passed to the server exactly as the caller gives them.
			IShareWithUserAction action = _remoteActionsFactory.CreateShareWithUserAction(_element.DatabaseId.Value, userLogin, read, write);
			action.FileSharedWithUser += (sender, e) =>
			{
				_queriesFacade.NotifySharingStatusChange(_path);
			};

			using (IRemoteActionSession session = _rsyncConnector.CreateSingleActionSession())
			{
				session.PerformAction(action);
			}
		}

		public ICollection<ISharingPrivileges> GetSharingInfo()
		{
			var result = new List<ISharingPrivileges>();
			// The element's database id is the key for the web-service lookup.
			ICollection<ISharingPrivileges> gotFromWeb = _webServices.GetSharingInfo(_element.DatabaseId.Value);

			foreach (ISharingPrivileges f in gotFromWeb)
			{
				// Each entry is copied into a new Privileges wrapper with the same login and
				// flags; an empty web result gives an empty list.
				result.Add(new IBardCore.Communication.WebServices.Wrappers.IBardFileWrapper.Privileges(f.UserLogin, f.ReadPrivilege, f.WritePrivilege));
			}

			return result;
		}

		public IFileSystemElement SharingElement
		{
			get { return _element; }
		}

		public IBardCommon.Paths.IBardVisualRemotePath RemotePath
		{
			// The path is read from the handle on every call, so reading this property after
			// Dispose dereferences a null handle.
			get { return _handle.GetRemotePath(); }
		}

		public void Dispose()
		{
			// A second call finds the handle already null and does nothing.
			if (_handle != null)
			{
				_handle.Close();
				_handle = null;
			}
		}
		#endregion # Implemented methods
	}
}
