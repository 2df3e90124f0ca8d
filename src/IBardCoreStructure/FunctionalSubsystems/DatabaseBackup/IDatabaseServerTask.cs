/*
 * A database server task: the server, two schedule ids, the AutoAddDBs flag, the authentication
 * type, and settable login, password and credentials id.
 */
using System;

namespace IBardCoreStructure.FunctionalSubsystems.DatabaseBackup
{
    public interface IDatabaseServerTask
    {
        string Server { get; }
        long ScheduleId { get; }
        long UpdateScheduleId { get; }
        bool AutoAddDBs { get; }
        AuthenticationType AuthenticationType { get; }
        string Login { get; set; }
        string Password { get; set; }
        long CredentialsId { get; set; }
    }
}
