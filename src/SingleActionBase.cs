/*
 * Crash recovery for actions that need one remote call. Subclasses supply the action for a root id
 * through CreateRemoteAction, the save step runs it in a single-action session, and the recovery
 * info returned is a placeholder object.
 */
using IBardCoreStructure.CrashRecovery;
using IBardCoreStructure.HighLevelLogic.GUI;
using IBardCoreStructure.HighLevelLogic.SynchronizationDatabaseWrapper;
using IBardCoreStructure.RemoteCommunication.Actions;
using IBardCoreStructure.RemoteCommunication.RSync;
using ZaldaVia.Actions;

#nullable disable

internal abstract class SingleActionBase : RemoteActionBase
{
    protected SingleActionBase(IRSyncConnector rsyncConnector, IActionsAbstractFactory actionsFactory)
        : base(rsyncConnector, actionsFactory)
    {
    }

    protected abstract IRemoteAction CreateRemoteAction(long rootId);

    public override void SaveCrashRecoveryInfo(long firstRootId, ISynchronizationDatabaseSubtreeHandle firstRoot, ICrashRecoveryInfoHandle recoveryInfo)
    {
        IRemoteAction remoteAction = CreateRemoteAction(firstRootId);
        using (IRemoteActionSession remoteActionSession = GetRSyncConnector().CreateSingleActionSession())
        {
            // Exceptions are not caught here and reach the caller, but the session is still
            // disposed.
            remoteActionSession.PerformAction(remoteAction);
        }
    }

    public override ICrashRecoveryInfo GetCrashRecoveryInfo(ISynchronizationDatabaseSubtreeHandle firstRoot, GuiProviderContext context)
    {
        return new DummyVersionControlRecoveryInfo();
    }
}
