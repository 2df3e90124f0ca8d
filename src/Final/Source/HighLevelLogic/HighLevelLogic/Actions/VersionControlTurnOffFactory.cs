using IBardCoreStructure.RemoteCommunication.Actions;

internal sealed class VersionControlTurnOffFactory : SingleActionBase
{
    protected override IRemoteAction CreateAction( long actionId )
    {
        IActionsAbstractFactory factory = GetActionsFactory();
        return factory.CreateTurnOffVersionCtrlAction( actionId );
    }
}
