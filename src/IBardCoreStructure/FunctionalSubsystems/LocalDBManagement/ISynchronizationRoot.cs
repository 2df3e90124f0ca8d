/*
 * Task root: a local folder paired with its remote target, one- or two-way, with a schedule id and
 * settable database and credentials ids.
 */
using IBardCommon.Paths;
using IBardCoreStructure.TaskScheduler;
using System;

namespace IBardCoreStructure.FunctionalSubsystems.LocalDBManagement
{
    public interface ISynchronizationRoot : IBackupTask
    {
        IBardVisualRemotePath TargetRemotePath { get; }
        IBardLocalPath LocalPath { get; }
        bool TwoWaySync { get; }
        long ScheduleID { get; }
        long? DatabaseID { get; set; }
        int? CredentialsId { get; set; }
    }
}
