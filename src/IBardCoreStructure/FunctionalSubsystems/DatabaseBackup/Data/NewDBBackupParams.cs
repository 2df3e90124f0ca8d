using System;

namespace IBardCoreStructure.FunctionalSubsystems.DatabaseBackup.Data
{
    public class NewDBBackupParams
    {
        public string ServerName { get; set; }
    }
}
