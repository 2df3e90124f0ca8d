/*
 * Holds the services that recovery infos use when they recover; the recovery factories hand it to
 * each configurable info. CommitConflictRecoveryInfo and UpdateTransferTaskRecoveryInfo read
 * SynchronizationDatabase and BackgroundSynchronizationManager from it, and
 * DownloadTransferTaskRecoveryInfo reads UserQueriesFacade. Every member is settable and stays
 * null until it is set.
 */
using IBardCoreStructure.FunctionalSubsystems;
using IBardCoreStructure.FunctionalSubsystems.LocalDBManagement;
using IBardCoreStructure.HighLevelLogic;
using IBardCoreStructure.HighLevelLogic.BGSynchronizationManagement;
using IBardCoreStructure.RemoteCommunication.Actions;
using IBardCoreStructure.RemoteCommunication.RSync;
using IBardCoreStructure.TaskScheduler;
using System;
using ZaldaVia;

namespace IBardCrashRecovery
{
    public class IBardRecoveryConfiguration
    {
        public IScheduler SchedulesFacade { get; set; }
        public IUserQueriesFacade UserQueriesFacade { get; set; }
        public ISourceAccessManager AccessManager { get; set; }
        public ISynchronizationDatabase SynchronizationDatabase { get; set; }
        public IActionsAbstractFactory ActionsAbstractFactory { get; set; }
        public IRSyncConnector RsyncConnector { get; set; }
        public ISynchronizationManager BackgroundSynchronizationManager { get; set; }
    }
}
