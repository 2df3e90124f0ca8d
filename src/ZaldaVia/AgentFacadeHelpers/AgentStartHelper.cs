/*
 * Sets up the agent at start. The constructor stores the synchronization manager, the transfer
 * recovery factory, the crash recovery manager and two chron servants. Run builds a
 * TransferRecoveryCoordinator from the recovery factory and the crash recovery manager, then
 * subscribes it to events.
 */
using IBardCoreStructure;
using IBardCoreStructure.CrashRecovery;
using IBardCoreStructure.HighLevelLogic;
using IBardCoreStructure.HighLevelLogic.BGSynchronizationManagement;
using IBardCoreStructure.RemoteCommunication.Actions;
using IBardRemoteActions;
using IBardRemoteActions.TransferTasksResore;
using Microsoft.Win32;
using Utils;
using com = IBardCommon.Paths;
using err = IBardCoreStructure.HighLevelLogic.Exceptions;
using act = IBardRemoteActions;
using cfs = IBardCoreStructure.FunctionalSubsystems;

namespace ZaldaVia.AgentFacadeHelpers
{
    /// <summary>
    /// Makes initial setup of the Agent
    /// </summary>
    public class AgentStartHelper
    {
        private readonly ISynchronizationManager synchManager;
        private readonly TransferTasksRecoveryFactory tasksRecoveryFactory;
        private readonly ICrashRecoveryManager crashRecovery;
        private readonly RemovedSynchronizationChronServant synchronizationRemovalManager;
        private readonly UserMessagesChronServant messagesManager;

        /// <summary>
        /// Arguments are stored without null checks, so a null argument shows up only when its
        /// field is used.
        /// </summary>
        public AgentStartHelper(ISynchronizationManager synchManager,
                    TransferTasksRecoveryFactory tasksRecoveryFactory, 
                    ICrashRecoveryManager crashRecovery,
                    RemovedSynchronizationChronServant synchronizationRemovalManager,
                    UserMessagesChronServant messagesManager,
					CrashRecoveryChronServant crWorker )
        {
            this.synchManager = synchManager;
            this.tasksRecoveryFactory = tasksRecoveryFactory;
            this.crashRecovery = crashRecovery;
            this.synchronizationRemovalManager = synchronizationRemovalManager;
            this.messagesManager = messagesManager;
        }

        public void Run()
        {
			// The coordinator is held only in a local variable, so this class keeps no reference
			// to it after Run returns, and every call to Run builds and subscribes a new one.
			var recoveryCoordinator = new TransferRecoveryCoordinator(tasksRecoveryFactory, crashRecovery);

            // Subscribing is the coordinator's only setup step here; Run returns straight after
            // it.
            recoveryCoordinator.SubscribeToEvents();
        }



    }


}
