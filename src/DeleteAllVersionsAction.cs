/*
 * Removes every earlier version of one element on the remote side, as a remote action whose
 * crash-recovery hooks do the work. GetCrashRecoveryInfo hands back a dummy recovery object, and
 * SaveCrashRecoveryInfo builds the remove action for the given database id and runs it at once.
 */
using IBardCoreStructure.CrashRecovery;
using IBardCoreStructure.HighLevelLogic.GUI;
using IBardCoreStructure.HighLevelLogic.SynchronizationDatabaseWrapper;
using IBardCoreStructure.RemoteCommunication.Actions;
using IBardCoreStructure.RemoteCommunication.Actions.Remove;
using IBardCoreStructure.RemoteCommunication.RSync;
using ZaldaVia.Actions;

/// <summary>
/// Действие, удаляющее все предыдущие версии элемента в удаленном репозитарии.
/// </summary>
internal sealed class DeleteAllVersionsAction : RemoteActionBase
{
    public DeleteAllVersionsAction( IRSyncConnector rsyncConnector, IActionsAbstractFactory actionsFactory )
        : base( rsyncConnector, actionsFactory )
    {
    }

    public override ICrashRecoveryInfo GetCrashRecoveryInfo( ISynchronizationDatabaseSubtreeHandle handlingSynchronizationDatabaseElement, GuiProviderContext guiProviderContext )
    {
        // Both arguments are ignored, and each call yields a new object.
        return new DummyVersionControlRecoveryInfo();
    }

    public override void SaveCrashRecoveryInfo( long synchronizationDatabaseId, ISynchronizationDatabaseSubtreeHandle synchronizationDatabaseHandle, ICrashRecoveryInfoHandle crashRecoveryInfoHandle )
    {
        // The factory takes a collection of ids, so the single id is wrapped in a one-element
        // array.
        var itemsToBeDeleted = new[]
                                   {
                                       synchronizationDatabaseId
                                   };

        IRemoveAction actionDeletingVersions = GetActionsFactory().CreateRemoveAllPreviousVersionsAction( itemsToBeDeleted );

        // The using block disposes the session after the action, even if PerformAction throws.
        using( IRemoteActionSession session = GetRSyncConnector().CreateSingleActionSession() )
        {
            session.PerformAction( actionDeletingVersions );
        }
    }
}
