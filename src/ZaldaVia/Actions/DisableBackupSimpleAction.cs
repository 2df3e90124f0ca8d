/*
 * Removes a synchronization root on the server, but only when the subtree being disabled is itself
 * a root. It first asks the synchronization database for the nearest parent root of the subtree's
 * remote path. If the database has no such root, it falls back to asking the user queries facade.
 * When the subtree is not a root, nothing is done remotely or locally.
 */
using IBardCommon.Paths;
using IBardCoreStructure.CrashRecovery;
using IBardCoreStructure.HighLevelLogic.GUI;
using IBardCoreStructure.HighLevelLogic.SynchronizationDatabaseWrapper;
using IBardCoreStructure.RemoteCommunication.Actions;
using IBardCoreStructure.RemoteCommunication.RSync;
using ZaldaVia.RecoveryInfo;
using IBardCoreStructure.FunctionalSubsystems.LocalDBManagement;
using IBardCoreStructure.HighLevelLogic;

namespace ZaldaVia.Actions
{
	internal class DisableBackupSimpleAction : SimpleRSyncAction
	{
		/// <summary>
		/// These hold the same connector and factory instances that the constructor also passes to
		/// the base class.
		/// </summary>
		private readonly IRSyncConnector _rsyncConnector;
		private readonly IActionsAbstractFactory _remoteActionsFactory;
		private ISynchronizationDatabase _synchronizationDatabase;
		private IUserQueriesFacade _userQueriesFacade;

		public DisableBackupSimpleAction(IRSyncConnector rsyncConnector, IActionsAbstractFactory remoteActionsFactory,
			ISynchronizationDatabase synchronizationDatabase, IUserQueriesFacade userQueriesFacade)
			: base(rsyncConnector, remoteActionsFactory)
		{
			_rsyncConnector = rsyncConnector;
			_remoteActionsFactory = remoteActionsFactory;
			_synchronizationDatabase = synchronizationDatabase;
			_userQueriesFacade = userQueriesFacade;
		}

		#region Public methods

		/// <summary>
		/// Creates crash recovery info for current action.
		/// </summary>
		/// <param name="synchronizationSubtree"></param>
		/// <param name="guiCtx"></param>
		public override ICrashRecoveryInfo CreateCrashRecoveryInfo(ISynchronizationDatabaseSubtreeHandle synchronizationSubtree, GuiProviderContext guiCtx)
		{
			// The recovery info is built from the subtree alone; the GUI context is not used.
			return new DisableBackupRecoveryInfo(synchronizationSubtree);
		}

		/// <summary>
		/// Actually performs action.
		/// </summary>
		/// <param name="elementId"></param>
		/// <param name="synchronizationSubtree"></param>
		public override void DoAction(long elementId, ISynchronizationDatabaseSubtreeHandle synchronizationSubtree)
		{
			bool isRootNode;
			IBardVisualRemotePath remotePath = synchronizationSubtree.RemotePath;
			try
			{
				ISynchronizationRoot root = _synchronizationDatabase.FindParentRootNode(remotePath);
				IBardVisualRemotePath rootPath = root.TargetRemotePath;
				// The subtree counts as a root only when its own remote path equals the found
				// root's target path; a path somewhere below the root gives false.
				isRootNode = (rootPath == remotePath);
			}
			catch (ElementNotFoundException)
			{
				// Reached when the database cannot find any parent root for the path, so the
				// facade decides instead.
				isRootNode = _userQueriesFacade.IsSynchronizationRoot(remotePath);
			}

			if (isRootNode)
			{
				// The removal uses the element id together with the Sid from the connector's
				// credentials. It runs in an ordinary single-action session, not the no-timeout
				// session that the delete action uses.
				var removeSyncRootAction = this._remoteActionsFactory.CreateRemoveSynchronizationRootAction(elementId, this._rsyncConnector.Credentials.Sid);
				using (var actionSession = this._rsyncConnector.CreateSingleActionSession())
				{
					actionSession.PerformAction(removeSyncRootAction);
				}
			}
		}

		#endregion # Public methods
	}
}
