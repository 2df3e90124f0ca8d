using CymeVelCommon.Paths;
using CymeVelCoreStructure.CrashRecovery;
using CymeVelCoreStructure.HighLevelLogic.GUI;
using CymeVelCoreStructure.HighLevelLogic.SynchronizationDatabaseWrapper;
using CymeVelCoreStructure.RemoteCommunication.Actions;
using CymeVelCoreStructure.RemoteCommunication.Actions.Remove;
using CymeVelCoreStructure.RemoteCommunication.RSync;
using ZaldaVia.RecoveryInfo;
using System.Collections.Generic;

using System;
using CymeVelCoreStructure.FunctionalSubsystems.LocalDBManagement;
using CymeVelCoreStructure.HighLevelLogic;
using System.Diagnostics;

namespace ZaldaVia.Actions
{
	internal class DeleteFromCymeVelSimpleAction : SimpleRSyncAction
	{
		public DeleteFromCymeVelSimpleAction(IRSyncConnector rsyncConnector, IActionsAbstractFactory actionsFactory)
			: base(rsyncConnector, actionsFactory)
		{
		}

		#region Public methods

		/// <summary>
		/// Creates crash recovery info for current action.
		/// </summary>
		/// <param name="synchronizationSubtree"></param>
		/// <param name="guiCtx"></param>
		public override ICrashRecoveryInfo CreateCrashRecoveryInfo(ISynchronizationDatabaseSubtreeHandle synchronizationSubtree, GuiProviderContext guiCtx)
		{
			return new DeleteFromCymeVelRecoveryInfo(synchronizationSubtree, guiCtx);
		}

		/// <summary>
		/// Actually performs action.
		/// </summary>
		/// <param name="elementId"></param>
		/// <param name="synchronizationSubtree"></param>
		public override void DoAction(long elementId, ISynchronizationDatabaseSubtreeHandle synchronizationSubtree)
		{
			var sw = new Stopwatch();
			sw.Start();

			IRemoveAction removeAction = RemoteActionsFactory.CreateRemoveAction(new List<long>() { elementId });

			using (IRemoteActionSession actionSession = this.RsyncConnector.CreateNoTimeoutSingleActionSession())
			{
				actionSession.PerformAction(removeAction);
			}

			sw.Stop();
			Console.WriteLine("DeleteFromCymeVelSimpleAction.DoAction Test elapsed time: " + sw.ElapsedMilliseconds);
			
			synchronizationSubtree.DeleteIfExists();
		}

		#endregion # Public methods
	}
}
