using System;

namespace IBardCoreStructure.FunctionalSubsystems.DatabaseBackup.Data
{
    /// <summary>
    /// What the database backup wizard gives for new tasks of a server's databases: the server, how to sign in to it,
    /// the tasks' schedule (0: the server task's), and whether the server's new databases get tasks by themselves.
    /// </summary>
    public class NewDBBackupParams
    {
        public NewDBBackupParams(string serverName, AuthenticationType authenticationType, string login, string password, long scheduleId, bool autoAddDatabases)
        {
            ServerName = serverName;
            AuthenticationType = authenticationType;
            Login = login;
            Password = password;
            ScheduleId = scheduleId;
            AutoAddDatabases = autoAddDatabases;
        }

        public string ServerName { get; private set; }
        public AuthenticationType AuthenticationType { get; private set; }
        public string Login { get; private set; }
        public string Password { get; private set; }
        public long ScheduleId { get; private set; }
        public bool AutoAddDatabases { get; private set; }
    }
}
