/*
 * Remote action handler for crash recovery of a synchronized subtree. GetCrashRecoveryInfo answers
 * with a DisableBackupRecoveryInfo for the given handle. SaveCrashRecoveryInfo works out whether
 * the handle's remote path is itself a synchronization root. Only in that case does it send a
 * remove-root action for root_id over a single-action session of the connector.
 */
using IBardCommon.Paths;
using IBardCoreStructure.FunctionalSubsystems.LocalDBManagement;
using IBardCoreStructure.HighLevelLogic;
using IBardCoreStructure.HighLevelLogic.GUI;
using IBardCoreStructure.HighLevelLogic.SynchronizationDatabaseWrapper;
using IBardCoreStructure.RemoteCommunication.Actions;
using IBardCoreStructure.RemoteCommunication.Actions.Synchronize;
using IBardCoreStructure.RemoteCommunication.RSync;
using ZaldaVia.RecoveryInfo;


sealed class SyncRecoveryHandler: RemoteActionBase
{
    readonly IRSyncConnector m_connector;
    readonly IActionsAbstractFactory m_action_factory;
    ISynchronizationDatabase m_synchronization_database;
    IUserQueriesFacade m_queries;
    public SyncRecoveryHandler(IRSyncConnector connector,IActionsAbstractFactory action_factory,
        ISynchronizationDatabase sync_database,IUserQueriesFacade queries)
        : base(connector,action_factory)
    {
        m_connector = connector;
        m_action_factory = action_factory;
        m_synchronization_database = sync_database;
        m_queries = queries;
    }


    public override IBardCoreStructure.CrashRecovery.ICrashRecoveryInfo GetCrashRecoveryInfo(ISynchronizationDatabaseSubtreeHandle handle, GuiProviderContext context)
    {
        return new DisableBackupRecoveryInfo(handle);

    }


    public override void SaveCrashRecoveryInfo(long root_id, ISynchronizationDatabaseSubtreeHandle handle, IBardCoreStructure.CrashRecovery.ICrashRecoveryInfoHandle crash_handle)
    {
        IBardVisualRemotePath remote_path = handle.RemotePath;
        bool is_root;
        try
        {
            // The local database is checked first: the path counts as a root only when it equals
            // the target path of its parent root, so a path inside a root that was found gives
            // false without asking m_queries.
            ISynchronizationRoot parent_root = m_synchronization_database.FindParentRootNode(remote_path);
            IBardVisualRemotePath root_path = parent_root.TargetRemotePath;
            is_root = root_path == remote_path;
        }
        catch (ElementNotFoundException)
        {
            // The queries facade is asked only when the database has no parent root for the path.
            is_root = m_queries.IsSynchronizationRoot(remote_path);

        }


        if (is_root)
        {
            // The action is keyed by the caller's root_id and the connector's Sid, not by the path
            // checked above.
            IRemoveSynchronizationRootAction action=m_action_factory.CreateRemoveSynchronizationRootAction(root_id,m_connector.Sid);
            // The session is disposed as soon as the single action has run, including when
            // PerformAction throws.
            using (var session=m_connector.CreateSingleActionSession())
            {
                session.PerformAction(action);
            }
        }

    }


}
