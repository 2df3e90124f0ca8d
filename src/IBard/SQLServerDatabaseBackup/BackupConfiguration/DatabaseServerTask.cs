/*
 * A serializable record of one server's backup settings. The feature makes one when a server gets
 * its first database task, and the configuration finds it with IsFor and stores and returns it
 * through CopyOf.
 */
using IBardCoreStructure.FunctionalSubsystems.DatabaseBackup;
using System;

namespace IBard.SQLServerDatabaseBackup.BackupConfiguration
{
    /// <summary>
    /// The task of a whole server: the schedule of its database tasks that have none of their own (ScheduleId),
    /// and, with AutoAddDBs, the schedule on which its new databases get tasks (UpdateScheduleId).
    /// </summary>
    [Serializable]
    public class DatabaseServerTask : IDatabaseServerTask
    {
        /// <summary>
        /// Only the server name is checked; the schedule ids may be 0, and the login, password and
        /// credentials id are set afterwards through object initializers.
        /// </summary>
        public DatabaseServerTask(string server, long scheduleId, long updateScheduleId, bool autoAddDBs, AuthenticationType authenticationType)
        {
            if (string.IsNullOrEmpty(server))
            {
                throw new ArgumentNullException("server");
            }
            Server = server;
            ScheduleId = scheduleId;
            UpdateScheduleId = updateScheduleId;
            AutoAddDBs = autoAddDBs;
            AuthenticationType = authenticationType;
        }

        public string Server { get; private set; }
        public long ScheduleId { get; set; }
        public long UpdateScheduleId { get; set; }
        public bool AutoAddDBs { get; set; }
        public AuthenticationType AuthenticationType { get; private set; }
        public string Login { get; set; }
        public string Password { get; set; }
        public long CredentialsId { get; set; }

        /// <summary>
        /// Server names match without regard to case, so one server task covers every spelling of
        /// the name.
        /// </summary>
        public bool IsFor(string server)
        {
            return string.Equals(Server, server, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Copies every property, the credentials id included, so the configuration and its callers
        /// never share an instance.
        /// </summary>
        public static DatabaseServerTask CopyOf(IDatabaseServerTask task)
        {
            return new DatabaseServerTask(task.Server, task.ScheduleId, task.UpdateScheduleId, task.AutoAddDBs, task.AuthenticationType)
            {
                Login = task.Login,
                Password = task.Password,
                CredentialsId = task.CredentialsId,
            };
        }

        public override string ToString()
        {
            return Server;
        }
    }
}
