using IBardCoreStructure.RemoteCommunication.Actions;

#nullable disable

internal sealed class VersionControlEnabler : SingleActionBase
{
    protected override IRemoteAction CreateRemoteAction(long rootId)
    {
        return GetActionsFactory().CreateTurnOnVersionCtrlAction(rootId);
    }
}
