/*
 * Remote actions that work on version control for a single element.
 * SwitchVersionControlSimpleAction is a template: its DoAction asks a subclass for the remote
 * action and runs it in a single-action session. The turn-on and turn-off subclasses supply only
 * that factory call. Two further classes derive directly from SimpleRSyncAction to delete one
 * stored previous version, or all previous versions, of an element. Every class here returns
 * DummyVersionControlRecoveryInfo, and none of them reads the subtree handle in DoAction.
 */
using IBardCommon.Paths;
using IBardCoreStructure.CrashRecovery;
using IBardCoreStructure.HighLevelLogic.GUI;
using IBardCoreStructure.HighLevelLogic.SynchronizationDatabaseWrapper;
using IBardCoreStructure.RemoteCommunication.Actions;
using IBardCoreStructure.RemoteCommunication.RSync;

namespace ZaldaVia.Actions
{
	internal abstract class SwitchVersionControlSimpleAction : SimpleRSyncAction
	{
		public SwitchVersionControlSimpleAction(IRSyncConnector rsyncConnector, IActionsAbstractFactory actionsFactory)
			: base(rsyncConnector, actionsFactory)
		{
		}

		#region Overriden methods
		
		/// <summary>
		/// Called once for each DoAction with the element id. It must return the remote action to
		/// run.
		/// </summary>
		protected abstract IRemoteAction CreateAction(long elementId);

		/// <summary>
		/// Actually performs action.
		/// </summary>
		/// <param name="elementId"></param>
		/// <param name="synchronizationSubtree"></param>
		public override void DoAction(long elementId, ISynchronizationDatabaseSubtreeHandle synchronizationSubtree)
		{
			// The action is created before the session is opened, so an exception from the factory
			// never opens a session.
			IRemoteAction action = CreateAction(elementId);

			// The using block disposes the session even when PerformAction throws.
			using (IRemoteActionSession actionSession = RsyncConnector.CreateSingleActionSession())
			{
				actionSession.PerformAction(action);
			}
		}

		/// <summary>
		/// Creates crash recovery info for current action.
		/// </summary>
		/// <param name="synchronizationSubtree"></param>
		/// <param name="guiCtx"></param>
		public override ICrashRecoveryInfo CreateCrashRecoveryInfo(ISynchronizationDatabaseSubtreeHandle synchronizationSubtree, GuiProviderContext guiCtx)
		{
			// Both arguments are ignored. The same recovery-info type is returned for both the
			// turn-on and the turn-off variants.
			return new DummyVersionControlRecoveryInfo();
		}

		#endregion # Overriden methods

	}

	/// <summary>
	/// Supplies only the turn-on action; DoAction and the recovery info come from the base class.
	/// </summary>
	class TurnOnVersionControlSimpleAction : SwitchVersionControlSimpleAction
	{
		public TurnOnVersionControlSimpleAction(IRSyncConnector rsyncConnector, IActionsAbstractFactory actionsFactory)
			: base(rsyncConnector, actionsFactory)
		{
		}

		#region Implemented methods

		protected override IRemoteAction CreateAction(long elementId)
		{
			return RemoteActionsFactory.CreateTurnOnVersionCtrlAction(elementId);
		}

		#endregion # Implemented methods
	}
	
	/// <summary>
	/// Supplies only the turn-off action; everything else is inherited.
	/// </summary>
	class TurnOffVersionControlSimpleAction : SwitchVersionControlSimpleAction
	{
		public TurnOffVersionControlSimpleAction(IRSyncConnector rsyncConnector, IActionsAbstractFactory actionsFactory)
			: base(rsyncConnector, actionsFactory)
		{
		}

		#region Implemented methods

		protected override IRemoteAction CreateAction(long elementId)
		{
			return RemoteActionsFactory.CreateTurnOffVersionCtrlAction(elementId);
		}

		#endregion # Implemented methods
	}

	/// <summary>
	/// Deletes one previous version of a file. The version is fixed when the object is constructed,
	/// while the element is given to DoAction.
	/// </summary>
	class DeletePreviousVersionSimpleAction : SimpleRSyncAction
	{
		/// <summary>
		/// This data is read only for its Id, and only when DoAction runs.
		/// </summary>
		IBardCoreStructure.RemoteCommunication.IRemoteFileVersionData _versionData;

		public DeletePreviousVersionSimpleAction(IBardCoreStructure.RemoteCommunication.IRemoteFileVersionData versionData, 
			IRSyncConnector rsyncConnector, IActionsAbstractFactory actionsFactory)
			: base(rsyncConnector, actionsFactory)
		{
			_versionData = versionData;
		}

		public override ICrashRecoveryInfo CreateCrashRecoveryInfo(ISynchronizationDatabaseSubtreeHandle synchronizationSubtree, GuiProviderContext guiCtx)
		{
			return new DummyVersionControlRecoveryInfo();
		}

		public override void DoAction(long elementId, ISynchronizationDatabaseSubtreeHandle synchronizationSubtree)
		{
			// The action combines the element id from the caller with the version id stored at
			// construction.
			var action = this.RemoteActionsFactory.CreateRemoveFileVersionAction(elementId, _versionData.Id);

			using (IRemoteActionSession actionSession = RsyncConnector.CreateSingleActionSession())
			{
				actionSession.PerformAction(action);
			}
		}
	}

	class DeleteAllPreviousVersionsSimpleAction : SimpleRSyncAction
	{
		public DeleteAllPreviousVersionsSimpleAction(IRSyncConnector rsyncConnector, IActionsAbstractFactory actionsFactory)
			: base(rsyncConnector, actionsFactory)
		{
		}

		public override ICrashRecoveryInfo CreateCrashRecoveryInfo(ISynchronizationDatabaseSubtreeHandle synchronizationSubtree, GuiProviderContext guiCtx)
		{
			return new DummyVersionControlRecoveryInfo();
		}

		public override void DoAction(long elementId, ISynchronizationDatabaseSubtreeHandle synchronizationSubtree)
		{
			// The factory takes an array of element ids; here the array holds only the one
			// element.
			var action = this.RemoteActionsFactory.CreateRemoveAllPreviousVersionsAction(new long[] { elementId });
			using (var actionSession = this.RsyncConnector.CreateSingleActionSession())
			{
				actionSession.PerformAction(action);
			}
		}
	}
}
