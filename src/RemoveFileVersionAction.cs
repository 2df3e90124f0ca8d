/*
 * Removes one version of a remote file: its recovery info is a dummy version-control record, and
 * saving that info sends the removal at once through the rsync connector, using the version's id
 * and the given time.
 */
using IBardCoreStructure.HighLevelLogic.GUI;
using IBardCoreStructure.CrashRecovery;
using IBardCoreStructure.HighLevelLogic.SynchronizationDatabaseWrapper;

internal sealed class RemoveFileVersionAction : RemoteActionBase
{
    private IBardCoreStructure.RemoteCommunication.IRemoteFileVersionData m_fileVersionData;

    public RemoveFileVersionAction(IBardCoreStructure.RemoteCommunication.IRemoteFileVersionData fileVersionData, IBardCoreStructure.RemoteCommunication.RSync.IRSyncConnector connector, IBardCoreStructure.RemoteCommunication.Actions.IActionsAbstractFactory remoteActionFactory)
      : base(connector, remoteActionFactory)
    {
      m_fileVersionData = fileVersionData;
    }

    public override ICrashRecoveryInfo GetCrashRecoveryInfo(ISynchronizationDatabaseSubtreeHandle localRootHandle, GuiProviderContext guiContext)
    {
      // A new dummy record on each call; the version data plays no part in it.
      return new ZaldaVia.Actions.DummyVersionControlRecoveryInfo();
    }

    public override void SaveCrashRecoveryInfo(long currenTimeFileTimeUtc, ISynchronizationDatabaseSubtreeHandle localRootHandle, ICrashRecoveryInfoHandle crashCookie)
    {
      var action = GetActionsFactory().CreateRemoveFileVersionAction(currenTimeFileTimeUtc, m_fileVersionData.Id);
      // The session is disposed as soon as the one action has been performed, even if it throws.
      using (var remoteActionSession = GetRSyncConnector().CreateSingleActionSession())
        remoteActionSession.PerformAction(action);
    }
}
