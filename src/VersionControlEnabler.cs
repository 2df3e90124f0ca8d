/*
 * Turns on version control for a root on the remote host by supplying the matching action to the
 * single-action save step.
 */
using IBardCoreStructure.RemoteCommunication.Actions;
using IBardCoreStructure.RemoteCommunication.RSync;

#nullable disable

internal sealed class VersionControlEnabler : SingleActionBase
{
    public VersionControlEnabler(IRSyncConnector rsyncConnector, IActionsAbstractFactory actionsFactory)
        : base(rsyncConnector, actionsFactory)
    {
    }

    protected override IRemoteAction CreateRemoteAction(long rootId)
    {
        return GetActionsFactory().CreateTurnOnVersionCtrlAction(rootId);
    }
}
