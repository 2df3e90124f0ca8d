/*
 * A remote action that builds a revision-checked delete action from the actions factory, using the
 * stored revision and the given time, and performs it in a session without timeout. If the remote
 * step fails because the connection is lost, the crash cookie is kept. On any other failure the
 * cookie is removed and the error rethrown. The local root handle is deleted only after the remote
 * step succeeds.
 */
using System;
using IBardCoreStructure.CrashRecovery;
using IBardCoreStructure.HighLevelLogic.SynchronizationDatabaseWrapper;

internal sealed class DeleteWithRevisionCheckAction : RemoteActionBase
{
    long m_currentRevision;

    public DeleteWithRevisionCheckAction(IBardCoreStructure.RemoteCommunication.RSync.IRSyncConnector connector, IBardCoreStructure.RemoteCommunication.Actions.IActionsAbstractFactory remoteActionBackupFactory, long currentRevision)
      : base(connector, remoteActionBackupFactory)
    {
      m_currentRevision = currentRevision;
    }

    public override IBardCoreStructure.CrashRecovery.ICrashRecoveryInfo GetCrashRecoveryInfo(ISynchronizationDatabaseSubtreeHandle localRootHandle, IBardCoreStructure.HighLevelLogic.GUI.GuiProviderContext guiContext)
    {
      return new ZaldaVia.RecoveryInfo.DeleteFromIBardWithRevisionCheckRecoveryInfo(localRootHandle);
    }

    public override void SaveCrashRecoveryInfo(long currenTimeFileTimeUtc, ISynchronizationDatabaseSubtreeHandle localRootHandle, ICrashRecoveryInfoHandle crashCookie)
    {
      var action = GetActionsFactory().CreateDeleteWithRevisionCheckAction(currenTimeFileTimeUtc, m_currentRevision);
      try
      {
        using (var remoteActionSession = GetRSyncConnector().CreateNoTimeoutSingleActionSession())
            remoteActionSession.PerformAction(action);
      }
      catch (IBardCoreStructure.RemoteCommunication.Exceptions.ConnectionLostException)
      {
        // A lost connection is rethrown before the general catch, so the crash cookie stays in
        // place.
        throw;
      }
      catch (Exception)
      {
        // Any other failure drops the cookie before rethrowing, so no recovery information remains
        // for this action.
        crashCookie.Remove();
        throw;
      }
      // This is reached only when PerformAction returned without throwing.
      localRootHandle.DeleteIfExists();
    }
}
