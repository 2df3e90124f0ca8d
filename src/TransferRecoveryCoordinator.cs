/*
 * Raises one event when transfer crash recovery reaches the point where listeners may go on. After
 * SubscribeToEvents, it follows a chain of events: the factory announcing download recovery info,
 * that info creating a task, and the task acquiring its synchronization lock, which raises the
 * event. If crash recovery finishes before the first link fires, the event is raised at once and
 * the chain is dropped. Every stage change takes m_lock, and each handler detaches itself from its
 * sender.
 */
using System;
using IBardCoreStructure.CrashRecovery;
using IBardCoreStructure.FunctionalSubsystems.TransferTasksManagement;
using IBardRemoteActions.TransferTasksResore;
using Utils;

sealed class TransferRecoveryCoordinator
{
    /// <summary>
    /// The order of the values matters: AdvanceStage compares them with &lt;, so stages only move
    /// forward.
    /// </summary>
    enum RecoveryStage
    {
        None,
        DownloadInfoInitialized,
        TaskCreated,
        LockAcquired
    }

    RecoveryStage m_stage;
    readonly ICrashRecoveryManager m_recovery_manager;
    readonly TransferTasksRecoveryFactory m_recovery_factory;
    readonly object m_lock = new object();
    ThreadSafeEventWrapper<TransferRecoveryEventArgs> m_recovery_event = new ThreadSafeEventWrapper<TransferRecoveryEventArgs>();

    public TransferRecoveryCoordinator(TransferTasksRecoveryFactory recovery_factory, ICrashRecoveryManager recovery_manager)
    {
        m_recovery_factory = recovery_factory;
        m_recovery_manager = recovery_manager;
    }

    public void AddRecoveryListener(EventHandler<TransferRecoveryEventArgs> handler)
    {
        m_recovery_event.AddHandler(handler);
    }

    public void RemoveRecoveryListener(EventHandler<TransferRecoveryEventArgs> handler)
    {
        m_recovery_event.RemoveHandler(handler);
    }

    protected void RaiseRecoveryEvent(TransferRecoveryEventArgs args)
    {
        m_recovery_event.Raise(this, args);
    }

    public void SubscribeToEvents()
    {
        m_recovery_factory.DownloadTaskRecoveryInfoInitialized += OnDownloadTaskRecoveryInfoInitialized;
        m_recovery_manager.CrashRecoveryFinished += OnCrashRecoveryFinished;
    }

    void OnCrashRecoveryFinished(object sender, CrashRecoveryFinishedEventArgs e)
    {
        lock (m_lock)
        {
            (sender as ICrashRecoveryManager).CrashRecoveryFinished -= OnCrashRecoveryFinished;
            // Once any download stage has been reached, raising the event is left to
            // OnSynchronizationLockAcquired instead.
            if (m_stage == RecoveryStage.None)
            {
                // Listeners run while m_lock is held.
                RaiseRecoveryEvent(new TransferRecoveryEventArgs());
                m_recovery_factory.DownloadTaskRecoveryInfoInitialized -= OnDownloadTaskRecoveryInfoInitialized;
            }
        }
    }

    void AdvanceStage(RecoveryStage stage, Action action)
    {
        lock (m_lock)
        {
            // A stage equal to or behind the current one is ignored, so a repeated or late event
            // runs no action; for example, a second TaskCreated after TaskCreated is skipped. The
            // stage is stored only after action returns, so an exception leaves it unchanged.
            if (m_stage < stage)
            {
                action();
                m_stage = stage;
            }
        }
    }

    void OnDownloadTaskRecoveryInfoInitialized(object sender, DownloadTaskRecoveryInfoInitializedEventArgs e)
    {
        AdvanceStage(RecoveryStage.DownloadInfoInitialized, () =>
        {
            (sender as TransferTasksRecoveryFactory).DownloadTaskRecoveryInfoInitialized -= OnDownloadTaskRecoveryInfoInitialized;
            // Subscribing here, inside the lock, attaches the next link only once this stage has
            // been reached.
            e.RecoveryInfo.TaskCreated += OnTaskCreated;
        });
    }

    void OnTaskCreated(object sender, TaskCreatedEventArgs e)
    {
        AdvanceStage(RecoveryStage.TaskCreated, () =>
        {
            (sender as DownloadTransferTaskRecoveryInfo).TaskCreated -= OnTaskCreated;
            e.Task.SynchronizationLockAcquired += OnSynchronizationLockAcquired;
        });
    }

    void OnSynchronizationLockAcquired(object sender, SynchronizationLockAcquiredEventArgs e)
    {
        AdvanceStage(RecoveryStage.LockAcquired, () =>
        {
            (sender as IDownloadTransferTask).SynchronizationLockAcquired -= OnSynchronizationLockAcquired;
            RaiseRecoveryEvent(new TransferRecoveryEventArgs());
        });
    }
}
