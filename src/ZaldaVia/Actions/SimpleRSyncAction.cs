using IBardCommon.Paths;
using IBardCoreStructure.CrashRecovery;
using IBardCoreStructure.HighLevelLogic.GUI;
using IBardCoreStructure.HighLevelLogic.SynchronizationDatabaseWrapper;
using IBardCoreStructure.RemoteCommunication.Actions;
using IBardCoreStructure.RemoteCommunication.RSync;

namespace ZaldaVia.Actions
{
	/// <summary>
	/// Base of the simple actions: holds the connector and the actions factory for subclasses,
	/// which supply the recovery info and the action itself.
	/// </summary>
	internal abstract class SimpleRSyncAction : ISimpleAction
	{
		#region Dependencies

		/// <summary>
		/// Set once in the constructor and reached by subclasses only through the protected
		/// properties below.
		/// </summary>
		private readonly IRSyncConnector _rsyncConnector;
		private readonly IActionsAbstractFactory _remoteActionsFactory;

		#endregion

		#region Constructor

		/// <summary>
		/// Constructor for simple rsync action.
		/// </summary>
		public SimpleRSyncAction(IRSyncConnector rsyncConnector, IActionsAbstractFactory actionsFactory)
		{
			_rsyncConnector = rsyncConnector;
			_remoteActionsFactory = actionsFactory;
		}

		#endregion # Constructor

		#region Public methods

		/// <summary>
		/// Creates crash recovery info for current action.
		/// </summary>
		/// <param name="synchronizationSubtree"></param>
		/// <param name="guiCtx"></param>
		public abstract ICrashRecoveryInfo CreateCrashRecoveryInfo(ISynchronizationDatabaseSubtreeHandle synchronizationSubtree, GuiProviderContext guiCtx);

		/// <summary>
		/// Performs action.
		/// </summary>
		/// <param name="elementId"></param>
		/// <param name="synchronizationSubtree"></param>
		public abstract void DoAction(long elementId, ISynchronizationDatabaseSubtreeHandle synchronizationSubtree);

		#endregion # Public methods

		#region Protected properties

		/// <summary>
		/// RSync connector
		/// </summary>
		protected IRSyncConnector RsyncConnector
		{
			get
			{
				return _rsyncConnector;
			}
		}

		/// <summary>
		/// Factory for creating actions
		/// </summary>
		protected IActionsAbstractFactory RemoteActionsFactory
		{
			get
			{
				return _remoteActionsFactory;
			}
		}

		#endregion # Protected properties
	}
}
