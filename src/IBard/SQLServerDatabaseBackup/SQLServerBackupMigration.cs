using IBardCoreStructure.Configuration;
using IBardCoreStructure.FunctionalSubsystems.DatabaseBackup.Interfaces;
using IBardCoreStructure.FunctionalSubsystems.LocalDBManagement;
using System;

namespace IBard.SQLServerDatabaseBackup
{
    public class SQLServerBackupMigration
    {
        public SQLServerBackupMigration(IDatabaseBackupConfiguration configuration, ProfileConfiguration profileConfiguration, ISynchronizationDatabase filesBackupDatabase) { }
        public void Migrate() { throw new NotImplementedException(); }
    }
}
