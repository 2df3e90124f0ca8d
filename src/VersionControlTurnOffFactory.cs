/*
 * Single action whose CreateRemoteAction asks the actions factory for a turn-off-version-control
 * action for the given root id.
 */
using IBardCoreStructure.RemoteCommunication.Actions;
using IBardCoreStructure.RemoteCommunication.RSync;

internal sealed class VersionControlTurnOffFactory : SingleActionBase
{
    public VersionControlTurnOffFactory( IRSyncConnector rsyncConnector, IActionsAbstractFactory actionsFactory )
        : base( rsyncConnector, actionsFactory )
    {
    }

    protected override IRemoteAction CreateRemoteAction( long rootId )
    {
        return GetActionsFactory().CreateTurnOffVersionCtrlAction( rootId );
    }
}
