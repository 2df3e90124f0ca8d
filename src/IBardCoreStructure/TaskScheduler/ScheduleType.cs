using System;

namespace IBardCoreStructure.TaskScheduler
{
    public enum ScheduleType
    {
        Undefined,
        AppBackup,
        DBBackup,
        Database,
        ApplyProfileTask,
        BackupTask,
    }
}
