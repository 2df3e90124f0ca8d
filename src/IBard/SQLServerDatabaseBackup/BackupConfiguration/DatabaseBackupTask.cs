using IBardCoreStructure.FunctionalSubsystems.DatabaseBackup;
using IBardCoreStructure.TaskScheduler;
using System;

namespace IBard.SQLServerDatabaseBackup.BackupConfiguration
{
    /// <summary>
    /// The backup task of one database of a server. ScheduleId 0 means the server task's schedule; with
    /// SQL Server authentication the login and password are kept in the credentials store (CredentialsId)
    /// once the configuration has the task. BackupInfoIdOnServer is the id of the database's backup on the service.
    /// </summary>
    [Serializable]
    public class DatabaseBackupTask : IDatabaseBackupTask
    {
        public DatabaseBackupTask(string server, string databaseName, long scheduleId, AuthenticationType authenticationType, long backupInfoIdOnServer)
        {
            if (string.IsNullOrEmpty(server))
            {
                throw new ArgumentNullException("server");
            }
            if (string.IsNullOrEmpty(databaseName))
            {
                throw new ArgumentNullException("databaseName");
            }
            Server = server;
            DatabaseName = databaseName;
            ScheduleId = scheduleId;
            AuthenticationType = authenticationType;
            BackupInfoIdOnServer = backupInfoIdOnServer;
        }

        public string Server { get; private set; }
        public string DatabaseName { get; private set; }
        public long ScheduleId { get; set; }
        public long BackupInfoIdOnServer { get; set; }
        public AuthenticationType AuthenticationType { get; private set; }
        public string Login { get; set; }
        public string Password { get; set; }
        public long CredentialsId { get; set; }

        public string Name
        {
            get { return Server + "\\" + DatabaseName; }
        }

        public void Accept(BackupTaskVisitor visitor)
        {
            visitor.Visit(this);
        }

        public bool IsFor(string server, string databaseName)
        {
            return string.Equals(Server, server, StringComparison.OrdinalIgnoreCase)
                && string.Equals(DatabaseName, databaseName, StringComparison.OrdinalIgnoreCase);
        }

        public static DatabaseBackupTask CopyOf(IDatabaseBackupTask task)
        {
            return new DatabaseBackupTask(task.Server, task.DatabaseName, task.ScheduleId, task.AuthenticationType, task.BackupInfoIdOnServer)
            {
                Login = task.Login,
                Password = task.Password,
                CredentialsId = task.CredentialsId,
            };
        }

        public override string ToString()
        {
            return Name;
        }
    }
}
