/*
 * Serializable per-trigger database backup options; Full is the only backup type and also the
 * default zero value.
 */
using System;

namespace IBardCoreStructure.TaskScheduler
{
    [Serializable]
    public class DBBackupOptions
    {
        public DBBackupOptions.DBBackupType Type { get; set; }

        public enum DBBackupType
        {
            Full,
        }
    }
}
