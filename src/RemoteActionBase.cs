/*
 * Base for crash recovery accessors that act on a remote host. It keeps the rsync connector and
 * action factory given at construction and hands them to subclasses through protected getters,
 * leaving both crash recovery members abstract.
 */
using IBardCoreStructure.CrashRecovery;
using IBardCoreStructure.HighLevelLogic.GUI;
using IBardCoreStructure.HighLevelLogic.SynchronizationDatabaseWrapper;
using IBardCoreStructure.RemoteCommunication.Actions;
using IBardCoreStructure.RemoteCommunication.RSync;

#nullable disable

internal abstract class RemoteActionBase : ICrashRecoveryAccess
{
    /// <summary>
    /// Connector to remote host.
    /// </summary>
    private readonly IRSyncConnector rsyncConnector;

    /// <summary>
    /// Factory for remote actions.
    /// </summary>
    private readonly IActionsAbstractFactory actionsFactory;

    /// <summary>
    /// Subclasses return the recovery info object matching their action, passing the subtree handle
    /// and GUI context on to it.
    /// </summary>
    public abstract ICrashRecoveryInfo GetCrashRecoveryInfo(ISynchronizationDatabaseSubtreeHandle firstRoot, GuiProviderContext context);

    public abstract void SaveCrashRecoveryInfo(long firstRootId, ISynchronizationDatabaseSubtreeHandle firstRoot, ICrashRecoveryInfoHandle recoveryInfo);

    public RemoteActionBase(IRSyncConnector rsyncConnector, IActionsAbstractFactory actionsFactory)
    {
        this.rsyncConnector = rsyncConnector;
        this.actionsFactory = actionsFactory;
    }

    protected IRSyncConnector GetRSyncConnector()
    {
        return rsyncConnector;
    }

    protected IActionsAbstractFactory GetActionsFactory()
    {
        return actionsFactory;
    }
}
