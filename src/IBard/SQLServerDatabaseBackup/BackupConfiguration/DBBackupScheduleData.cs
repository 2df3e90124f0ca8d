using IBardCoreStructure.DataElements;
using System;

namespace IBard.SQLServerDatabaseBackup.BackupConfiguration
{
    [Serializable]
    public class DBBackupScheduleData : BaseScheduleData
    {
        /// <summary>
        /// The span of one cell of the grid: a run of set hours means one backup in each of its hours,
        /// so backups in a window are this far apart (a one-hour window has a single backup).
        /// </summary>
        public TimeSpan MinimumIntervalBetweenBackups
        {
            get { return TimeSpan.FromTicks(TimeSpan.FromDays(1).Ticks / Hours); }
        }
    }
}
