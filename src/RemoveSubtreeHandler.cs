/*
 * Removes a subtree on the remote host as its crash recovery step. It builds a remove action for
 * the single root id, runs it in a session without timeout, then deletes the matching local
 * database subtree, and logs the elapsed milliseconds to the console.
 */
using System;
using IBardCoreStructure.CrashRecovery;
using IBardCoreStructure.HighLevelLogic.GUI;
using IBardCoreStructure.HighLevelLogic.SynchronizationDatabaseWrapper;
using IBardCoreStructure.RemoteCommunication.Actions;
using IBardCoreStructure.RemoteCommunication.Actions.Remove;
using IBardCoreStructure.RemoteCommunication.Exceptions;
using IBardCoreStructure.RemoteCommunication.RSync;
using ZaldaVia.RecoveryInfo;
using Language;

#nullable disable

internal sealed class RemoveSubtreeHandler : RemoteActionBase
{
    public RemoveSubtreeHandler(IRSyncConnector rsyncConnector, IActionsAbstractFactory actionsFactory)
        : base(rsyncConnector, actionsFactory)
    {
    }

    public override ICrashRecoveryInfo GetCrashRecoveryInfo(ISynchronizationDatabaseSubtreeHandle firstRoot, GuiProviderContext context)
    {
        return new DeleteFromIBardRecoveryInfo(firstRoot, context);
    }

    public override void SaveCrashRecoveryInfo(long firstRootId, ISynchronizationDatabaseSubtreeHandle firstRoot, ICrashRecoveryInfoHandle recoveryInfo)
    {
        System.Collections.Generic.List<long> rootIds = new System.Collections.Generic.List<long>();
        System.Diagnostics.Stopwatch timer = new System.Diagnostics.Stopwatch();
        timer.Start();
        IActionsAbstractFactory actionsFactory = GetActionsFactory();
        rootIds.Add(firstRootId);
        IRemoveAction removeAction = actionsFactory.CreateRemoveAction(rootIds);
        try
        {
            try
            {
                using (IRemoteActionSession remoteActionSession = GetRSyncConnector().CreateNoTimeoutSingleActionSession())
                {
                    remoteActionSession.PerformAction(removeAction);
                }
                // Reached only when the remote removal returned without throwing, so the local
                // subtree is never deleted while the remote removal failed.
                firstRoot.DeleteIfExists();
            }
            catch (ConnectionLostException)
            {
                // A lost connection propagates to the caller and leaves the recovery info in
                // place, while any other failure, including one from the local delete, discards
                // the recovery info instead.
                throw;
            }
            catch (Exception)
            {
                recoveryInfo.Remove();
            }
        }
        finally
        {
            // Runs even when the connection exception is rethrown, so the time is logged on every
            // path.
            timer.Stop();
            Console.WriteLine(Resource.AN_DB_RemovalTime + timer.ElapsedMilliseconds);
        }
    }
}
