using IBardCoreStructure.DataElements;
using System;

namespace IBard.SQLServerDatabaseBackup.BackupConfiguration
{
    public class DBBackupScheduleData : BaseScheduleData
    {
        public TimeSpan MinimumIntervalBetweenBackups { get; set; }
    }
}
