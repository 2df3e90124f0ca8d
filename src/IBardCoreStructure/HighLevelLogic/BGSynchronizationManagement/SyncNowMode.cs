/*
 * Selects how an immediate synchronization request runs: by default or through a schedule.
 */
using IBardCoreStructure.TaskScheduler;
using System;

namespace IBardCoreStructure.HighLevelLogic.BGSynchronizationManagement
{
    public enum SyncNowMode
    {
        Default,
        Schedule,
    }
}
