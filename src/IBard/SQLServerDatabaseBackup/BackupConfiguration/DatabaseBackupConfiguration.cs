/*
 * Holds the database backup tasks, server tasks and schedule grids in one ConfigurationState that
 * the constructor loads from the profile directory's file and that Save writes back whole after
 * each change. Each method takes the sync lock, so callers on different threads see one consistent
 * state. Tasks go out as copies made by CopyOf, and writes store copies of what they are given, so
 * a task a caller holds is never the stored one. Tasks are matched by server and database name
 * without regard to case.
 */
using IBardCoreStructure.FunctionalSubsystems.CredentialsStore;
using IBardCoreStructure.FunctionalSubsystems.DatabaseBackup;
using IBardCoreStructure.FunctionalSubsystems.DatabaseBackup.Interfaces;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;

namespace IBard.SQLServerDatabaseBackup.BackupConfiguration
{
    /// <summary>
    /// The database backup tasks, the server tasks and the legacy schedule grids, kept in one file in the profile
    /// directory (BinaryFormatter). Callers get copies: a change to a task is kept by UpdateTaskData or UpdateServerBackupTask.
    /// </summary>
    public class DatabaseBackupConfiguration : IDatabaseBackupConfiguration
    {
        /// <summary>
        /// The name of the data file in the profile directory, used by the one-argument
        /// constructor.
        /// </summary>
        public const string FileName = "DatabaseBackups.dat";

        /// <summary>The file of the configuration before the tasks' credentials and schedules moved to their stores.</summary>
        public const string OldFileName = "DatabaseBackups.old.dat";

        /// <summary>
        /// Guards state and the file: each method that reads or changes the lists holds it, and
        /// each Save happens while it is held, so a save never overlaps another change.
        /// </summary>
        private readonly object sync = new object();
        private readonly string filePath;
        /// <summary>
        /// Read from the file once, at construction; after that the file is only written, so a
        /// change another process makes to the file is not seen by this instance.
        /// </summary>
        private readonly ConfigurationState state;

        public DatabaseBackupConfiguration(string profileDirectory)
            : this(profileDirectory, FileName)
        {
        }

        public DatabaseBackupConfiguration(string profileDirectory, string fileName)
        {
            if (string.IsNullOrEmpty(profileDirectory))
            {
                throw new ArgumentNullException("profileDirectory");
            }
            // CreateDirectory does nothing when the folder exists; a new profile directory is made
            // here, before the first Save writes into it.
            Directory.CreateDirectory(profileDirectory);
            filePath = Path.Combine(profileDirectory, fileName);
            // A missing file starts an empty configuration; nothing is written until the first
            // change calls Save.
            if (File.Exists(filePath))
            {
                using (var stream = File.OpenRead(filePath))
                {
                    // If the file cannot be deserialized, the exception leaves the constructor and
                    // no instance is made.
                    state = (ConfigurationState)new BinaryFormatter().Deserialize(stream);
                }
            }
            else
            {
                state = new ConfigurationState();
            }
        }

        public ICollection<IDatabaseBackupTask> GetAllTasks()
        {
            lock (sync)
            {
                // ToList makes the copies while the lock is held, so the list returned does not
                // read state after the lock is released.
                return state.Tasks.Select(t => (IDatabaseBackupTask)DatabaseBackupTask.CopyOf(t)).ToList();
            }
        }

        public IEnumerable<IDatabaseBackupTask> GetAllTasksFromServer(string server)
        {
            lock (sync)
            {
                // The server is compared without case; a null server matches no task, because the
                // task constructor refuses a null or empty server.
                return state.Tasks.Where(t => string.Equals(t.Server, server, StringComparison.OrdinalIgnoreCase))
                    .Select(t => (IDatabaseBackupTask)DatabaseBackupTask.CopyOf(t)).ToList();
            }
        }

        /// <summary>The task of the database; null when it has none.</summary>
        public IDatabaseBackupTask GetTaskFromServer(string server, string databaseName)
        {
            lock (sync)
            {
                DatabaseBackupTask task = Find(server, databaseName);
                return task == null ? null : DatabaseBackupTask.CopyOf(task);
            }
        }

        /// <summary>
        /// Keeps a new task. A login and password of SQL Server authentication go to the credentials store;
        /// the task keeps their id. Both the given task and the kept one carry that id.
        /// </summary>
        public void AddNewTask(IDatabaseBackupTask task, ICredentialsStore credentialsStore)
        {
            if (task == null)
            {
                throw new ArgumentNullException("task");
            }
            lock (sync)
            {
                // The duplicate check uses the same case-insensitive match as Find, so "SRV\\Db"
                // and "srv\\db" count as one database.
                if (Find(task.Server, task.DatabaseName) != null)
                {
                    throw new ArgumentException(string.Format("The database {0} already has a backup task.", task.Name), "task");
                }
                // The credentials move only with SQL Server authentication, a store and a
                // non-empty login; otherwise the login and password stay on the task and are
                // written to the file.
                if (task.AuthenticationType == AuthenticationType.SqlServerAuthentication && credentialsStore != null
                    && !string.IsNullOrEmpty(task.Login))
                {
                    // The caller's object is changed before it is copied: it gets the store's id
                    // and loses its login and password, so both it and the stored copy carry only
                    // the id.
                    task.CredentialsId = credentialsStore.SaveCredential(new OrdinaryCredentials(task.Login, task.Password));
                    task.Login = null;
                    task.Password = null;
                }
                state.Tasks.Add(DatabaseBackupTask.CopyOf(task));
                Save();
            }
        }

        public void UpdateTaskData(IDatabaseBackupTask task)
        {
            lock (sync)
            {
                // A task is found by the given task's server and database name, so the copy that
                // replaces it always belongs to the same database.
                int index = state.Tasks.FindIndex(t => t.IsFor(task.Server, task.DatabaseName));
                if (index < 0)
                {
                    throw new ArgumentException(string.Format("The database {0} has no backup task.", task.Name), "task");
                }
                // The whole entry is replaced, so every field, including CredentialsId and
                // BackupInfoIdOnServer, comes from the given task.
                state.Tasks[index] = DatabaseBackupTask.CopyOf(task);
                Save();
            }
        }

        public void RemoveTask(IDatabaseBackupTask task)
        {
            lock (sync)
            {
                // Every matching task is dropped, and the file is rewritten only when at least one
                // was found; removing a task that is not kept does nothing.
                if (state.Tasks.RemoveAll(t => t.IsFor(task.Server, task.DatabaseName)) > 0)
                {
                    Save();
                }
            }
        }

        public ICollection<IDatabaseServerTask> GetAllServerTasks()
        {
            lock (sync)
            {
                return state.ServerTasks.Select(t => (IDatabaseServerTask)DatabaseServerTask.CopyOf(t)).ToList();
            }
        }

        /// <summary>The task of the server; null when it has none.</summary>
        public IDatabaseServerTask GetServerTask(string server)
        {
            lock (sync)
            {
                DatabaseServerTask task = state.ServerTasks.FirstOrDefault(t => t.IsFor(server));
                return task == null ? null : DatabaseServerTask.CopyOf(task);
            }
        }

        /// <summary>Keeps the server task, replacing the server's earlier one.</summary>
        public void UpdateServerBackupTask(IDatabaseServerTask serverTask)
        {
            if (serverTask == null)
            {
                throw new ArgumentNullException("serverTask");
            }
            lock (sync)
            {
                // Removing before adding keeps at most one server task for each server name,
                // compared without case.
                state.ServerTasks.RemoveAll(t => t.IsFor(serverTask.Server));
                state.ServerTasks.Add(DatabaseServerTask.CopyOf(serverTask));
                Save();
            }
        }

        public ICollection<DBBackupScheduleData> GetAllSchedules()
        {
            lock (sync)
            {
                return state.Schedules.Select(s => (DBBackupScheduleData)s.Clone()).ToList();
            }
        }

        public void RemoveSchedule(DBBackupScheduleData scheduleData)
        {
            lock (sync)
            {
                // Schedules are matched only by ProfileId.
                if (state.Schedules.RemoveAll(s => s.ProfileId == scheduleData.ProfileId) > 0)
                {
                    Save();
                }
            }
        }

        private DatabaseBackupTask Find(string server, string databaseName)
        {
            return state.Tasks.FirstOrDefault(t => t.IsFor(server, databaseName));
        }

        private void Save()
        {
            // The whole state goes to a side file first, so a failure while serializing leaves the
            // existing file as it was; the old file is then deleted and the new one moved into its
            // place.
            string temporary = filePath + ".tmp";
            using (var stream = File.Create(temporary))
            {
                new BinaryFormatter().Serialize(stream, state);
            }
            if (File.Exists(filePath))
            {
                File.Delete(filePath);
            }
            File.Move(temporary, filePath);
        }

        /// <summary>
        /// The one object serialized to the file. BinaryFormatter records its field names and
        /// types, so renaming or retyping a field stops files written earlier from being read.
        /// </summary>
        [Serializable]
        private class ConfigurationState
        {
            public List<DatabaseBackupTask> Tasks = new List<DatabaseBackupTask>();
            public List<DatabaseServerTask> ServerTasks = new List<DatabaseServerTask>();
            public List<DBBackupScheduleData> Schedules = new List<DBBackupScheduleData>();
        }
    }
}
