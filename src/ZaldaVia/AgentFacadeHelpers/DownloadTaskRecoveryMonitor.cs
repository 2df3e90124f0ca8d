/*
 * Raises SynchronizationLockSecured at most once on the lock-acquired path. It fires when the
 * first recovered download task gets its synchronization lock, or when crash recovery finishes
 * before any download-task recovery info has appeared. Run subscribes to two sources. Each handler
 * then moves a phase forward under a lock, unsubscribes from its own source and subscribes to the
 * next event in the chain: recovery info initialized, then task created, then lock acquired. The
 * phase never moves backward, so late or repeated events for an earlier phase do nothing.
 */
using System;
using IBardCoreStructure.CrashRecovery;
using IBardCoreStructure.FunctionalSubsystems.TransferTasksManagement;
using IBardRemoteActions.TransferTasksResore;
using Utils;

namespace ZaldaVia.AgentFacadeHelpers
{
	class DownloadTaskRecoveryMonitor
	{
		/// <summary>
		/// The declaration order matters, because phases are compared with &gt;= to decide whether
		/// a step has already happened.
		/// </summary>
		enum FirstDownloadTaskRecoveryPhase
		{
			BeforeRecovery,
			RecoveryInfoInitialized,
			TaskCreated,
			SynchronizationLockAcquired
		}
		/// <summary>
		/// Starts at BeforeRecovery, the enum's default zero value. Only
		/// AdvanceDownloadTaskRecoveryPhase changes it.
		/// </summary>
		FirstDownloadTaskRecoveryPhase _downloadTaskRecoveryPhase;

		/// <summary>
		/// This lock serializes the crash-recovery handler and the phase handlers, which may be
		/// raised on different threads.
		/// </summary>
		private readonly Object _stateLock = new Object();

		private readonly ICrashRecoveryManager _crashRecovery; 
		private readonly TransferTasksRecoveryFactory _tasksRecoveryFactory; 
		
		public DownloadTaskRecoveryMonitor(TransferTasksRecoveryFactory tasksRecoveryFactory, ICrashRecoveryManager crashRecovery)
		{
			_tasksRecoveryFactory = tasksRecoveryFactory;
			_crashRecovery = crashRecovery;
		}

		//Event that fires when crash recovery finishes before any download task exists, or when download transfer task acquired synchronization lock.
		private ThreadSafeEventWrapper<SynchronizationLockSecuredEventArgs> _synchronizationLockSecured = 
			new ThreadSafeEventWrapper<SynchronizationLockSecuredEventArgs>();
		public event EventHandler<SynchronizationLockSecuredEventArgs> SynchronizationLockSecured
		{
			add	{ _synchronizationLockSecured.AddHandler(value); }
			remove { _synchronizationLockSecured.RemoveHandler(value); }
		}
		protected virtual void OnMonitoringFinished(SynchronizationLockSecuredEventArgs e)
		{
			_synchronizationLockSecured.Raise(this, e);
		}

		/// <summary>
		/// No event is watched until this runs. It is the only place that attaches the first two
		/// handlers.
		/// </summary>
		public void Run()
		{
			_tasksRecoveryFactory.DownloadTaskRecoveryInfoInitialized += HandleDownloadTaskRecoveryInfoInitialized;
			_crashRecovery.CrashRecoveryFinished += HandleCrashRecoveryFinished;
		}

		void HandleCrashRecoveryFinished(object sender, CrashRecoveryFinishedEventArgs e)
		{
			lock (_stateLock)
			{

				(sender as ICrashRecoveryManager).CrashRecoveryFinished -= HandleCrashRecoveryFinished;

				//No download task exists on this moment, fire event and stop monitoring
				if (_downloadTaskRecoveryPhase == FirstDownloadTaskRecoveryPhase.BeforeRecovery)
				{
					// If download recovery info was already initialized, this branch is skipped,
					// and the event is raised later when the task's lock is acquired.
					OnMonitoringFinished(new SynchronizationLockSecuredEventArgs());
					_tasksRecoveryFactory.DownloadTaskRecoveryInfoInitialized -= HandleDownloadTaskRecoveryInfoInitialized;
				}
			}
		}

		/// <summary>
		/// The action runs only when the target phase is later than the current one. For example,
		/// if the current phase is TaskCreated and the target is RecoveryInfoInitialized, the
		/// method returns at once. The phase is stored after the action, so an exception from the
		/// action leaves the phase unchanged.
		/// </summary>
		void AdvanceDownloadTaskRecoveryPhase(FirstDownloadTaskRecoveryPhase targetPhase, Action phaseAction)
		{
			lock (_stateLock)
			{
				if (_downloadTaskRecoveryPhase >= targetPhase)
					return;

				phaseAction.Invoke();
				_downloadTaskRecoveryPhase = targetPhase;
			}
		}

		void HandleDownloadTaskRecoveryInfoInitialized(object sender, DownloadTaskRecoveryInfoInitializedEventArgs e)
		{
			// Only the first download recovery info is followed. The handler detaches itself from
			// the factory before subscribing to that info's TaskCreated event.
			AdvanceDownloadTaskRecoveryPhase(FirstDownloadTaskRecoveryPhase.RecoveryInfoInitialized, () => {
				(sender as TransferTasksRecoveryFactory).DownloadTaskRecoveryInfoInitialized -= HandleDownloadTaskRecoveryInfoInitialized;
				e.RecoveryInfo.TaskCreated += HandleDownloadTaskCreated;
			});
		}

		void HandleDownloadTaskCreated(object sender, TaskCreatedEventArgs e)
		{
			// Moves from watching task creation to watching the created task's synchronization
			// lock.
			AdvanceDownloadTaskRecoveryPhase(FirstDownloadTaskRecoveryPhase.TaskCreated, () => {
				(sender as DownloadTransferTaskRecoveryInfo).TaskCreated -= HandleDownloadTaskCreated;
				e.Task.SynchronizationLockAcquired += HandleDownloadTaskSynchronizationLockAcquired;
			});
		}

		void HandleDownloadTaskSynchronizationLockAcquired(object sender, SynchronizationLockAcquiredEventArgs e)
		{
			// This is the last phase: it detaches from the task and raises the event.
			AdvanceDownloadTaskRecoveryPhase(FirstDownloadTaskRecoveryPhase.SynchronizationLockAcquired, () => {
				(sender as IDownloadTransferTask).SynchronizationLockAcquired -= HandleDownloadTaskSynchronizationLockAcquired;
				OnMonitoringFinished(new SynchronizationLockSecuredEventArgs());
			});
		}
	}

	/// <summary>
	/// Carries no data; the event itself is the signal.
	/// </summary>
	class SynchronizationLockSecuredEventArgs : EventArgs
	{ }
}
