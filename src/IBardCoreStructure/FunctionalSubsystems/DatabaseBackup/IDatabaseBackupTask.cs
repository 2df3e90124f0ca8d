/*
 * A backup task for one database, extending IBackupTask with the server and database names, a
 * settable schedule id, the id on the server, and sign-in details with a credentials id.
 */
using IBardCoreStructure.TaskScheduler;
using System;

namespace IBardCoreStructure.FunctionalSubsystems.DatabaseBackup
{
    public interface IDatabaseBackupTask : IBackupTask
    {
        string Server { get; }
        string DatabaseName { get; }
        long ScheduleId { get; set; }
        long BackupInfoIdOnServer { get; }
        AuthenticationType AuthenticationType { get; }
        string Login { get; set; }
        string Password { get; set; }
        long CredentialsId { get; set; }
    }
}
