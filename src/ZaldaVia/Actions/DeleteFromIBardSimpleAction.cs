/*
 * Removes one element on the server and then deletes its local synchronization subtree. The remote
 * call runs in a session without a timeout, and its duration is written to the console. If the
 * remote call throws, the local subtree is not deleted.
 */
using IBardCommon.Paths;
using IBardCoreStructure.CrashRecovery;
using IBardCoreStructure.HighLevelLogic.GUI;
using IBardCoreStructure.HighLevelLogic.SynchronizationDatabaseWrapper;
using IBardCoreStructure.RemoteCommunication.Actions;
using IBardCoreStructure.RemoteCommunication.Actions.Remove;
using IBardCoreStructure.RemoteCommunication.RSync;
using ZaldaVia.RecoveryInfo;
using System.Collections.Generic;

using System;
using IBardCoreStructure.FunctionalSubsystems.LocalDBManagement;
using IBardCoreStructure.HighLevelLogic;
using System.Diagnostics;

namespace ZaldaVia.Actions
{
	internal class DeleteFromIBardSimpleAction : SimpleRSyncAction
	{
		public DeleteFromIBardSimpleAction(IRSyncConnector rsyncConnector, IActionsAbstractFactory actionsFactory)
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
			return new DeleteFromIBardRecoveryInfo(synchronizationSubtree, guiCtx);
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

			// The remove action takes a collection of ids, so the single element id is wrapped in
			// a one-item list.
			IRemoveAction removeAction = RemoteActionsFactory.CreateRemoveAction(new List<long>() { elementId });

			// The session is disposed as soon as the action returns or throws, before any local
			// change is made.
			using (IRemoteActionSession actionSession = this.RsyncConnector.CreateNoTimeoutSingleActionSession())
			{
				actionSession.PerformAction(removeAction);
			}

			sw.Stop();
			// The elapsed time covers both creating the action and performing it remotely, in
			// milliseconds.
			Console.WriteLine("DeleteFromIBardSimpleAction.DoAction Test elapsed time: " + sw.ElapsedMilliseconds);
			
			// This is reached only after PerformAction returns normally, so a failed remote delete
			// leaves the local subtree in place.
			synchronizationSubtree.DeleteIfExists();
		}

		#endregion # Public methods
	}
}
