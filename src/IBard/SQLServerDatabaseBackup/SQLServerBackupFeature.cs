/*
 * Manages database backup tasks on top of the configuration. Adding a task checks that the
 * database exists and that the plan allows another task, makes the server task on first use, and
 * registers the database's folder on the service as a database root before the task is stored. A
 * backup run has SQL Server write a .bak file into a new temporary folder and hands it to the
 * transfers as an immediate upload, making the folder on the service again if it is gone. Removing
 * a task also deletes credentials no other task uses and unregisters the root.
 */
using IBard.SQLServerDatabaseBackup.BackupConfiguration;
using IBardCommon;
using IBardCommon.Paths;
using IBardCoreStructure.Configuration;
using IBardCoreStructure.FunctionalSubsystems.CachedFileSystem;
using IBardCoreStructure.FunctionalSubsystems.CredentialsStore;
using IBardCoreStructure.FunctionalSubsystems.Crypt;
using IBardCoreStructure.FunctionalSubsystems.DatabaseBackup;
using IBardCoreStructure.FunctionalSubsystems.DatabaseBackup.Data;
using IBardCoreStructure.FunctionalSubsystems.DatabaseBackup.Interfaces;
using IBardCoreStructure.FunctionalSubsystems.LocalDBManagement;
using IBardCoreStructure.FunctionalSubsystems.TransferTasksManagement;
using IBardCoreStructure.FunctionalSubsystems.WorkingCopies;
using IBardCoreStructure.HighLevelLogic.GUI;
using IBardCoreStructure.RemoteCommunication;
using IBardCoreStructure.RemoteCommunication.Actions;
using IBardCoreStructure.RemoteCommunication.Actions.Upload;
using IBardCoreStructure.RemoteCommunication.RSync;
using IBardCoreStructure.TaskScheduler;
using SqlServer;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Utils;

namespace IBard.SQLServerDatabaseBackup
{
    /// <summary>
    /// Backs up SQL Server databases to the service. A database's backups go to its folder
    /// "database backups folder/server/database" on the service (the task's root there, whose id is the task's
    /// BackupInfoIdOnServer); each backup is one file that SQL Server writes into a temporary folder and that the
    /// transfers upload like any file. The feature follows the account's plan: without database backups in it
    /// the feature is disabled and no task can be added.
    /// </summary>
    public class SQLServerBackupFeature : ISQLServerBackupFeature
    {
        /// <summary>
        /// DatabaseBackupsAllowed combines this with features each time it is read; the allowance
        /// is never cached.
        /// </summary>
        private readonly LogOnReturnInformation logOnInformation;
        private readonly Features features;
        private readonly IDatabaseBackupConfiguration configuration;
        private readonly ICredentialsStore credentialsStore;
        private readonly ISynchronizationDatabase synchronizationDatabase;
        private readonly IRemoteDataProvider remoteDataProvider;
        private readonly IRSyncConnector connector;
        private readonly IActionsAbstractFactory actionsFactory;
        private readonly ITransferTasksManager transferTasksManager;
        private readonly ITransferTasksFactory transferTasksFactory;
        /// <summary>
        /// Held for the whole of AddNewDatabaseBackupTask, so two callers cannot both pass the
        /// duplicate and limit checks for the same database or for the last allowed task; removals
        /// and backups do not take it.
        /// </summary>
        private readonly object addLock = new object();

        public SQLServerBackupFeature(
            ILoggedUserContext loggedUserContext,
            LogOnReturnInformation logOnInformation,
            Features features,
            IDatabaseBackupConfiguration configuration,
            ICredentialsStore credentialsStore,
            ISynchronizationDatabase synchronizationDatabase,
            IRemoteDataProvider remoteDataProvider,
            IRSyncConnector connector,
            IActionsAbstractFactory actionsFactory,
            ITransferTasksManager transferTasksManager,
            ITransferTasksFactory transferTasksFactory)
        {
            // Only the configuration is checked here. A null credentialsStore or
            // synchronizationDatabase is handled where they are used; the other dependencies fail
            // only when a method calls them.
            if (configuration == null)
            {
                throw new ArgumentNullException("configuration");
            }
            LoggedUserContext = loggedUserContext;
            this.logOnInformation = logOnInformation;
            this.features = features;
            this.configuration = configuration;
            this.credentialsStore = credentialsStore;
            this.synchronizationDatabase = synchronizationDatabase;
            this.remoteDataProvider = remoteDataProvider;
            this.connector = connector;
            this.actionsFactory = actionsFactory;
            this.transferTasksManager = transferTasksManager;
            this.transferTasksFactory = transferTasksFactory;
        }

        /// <summary>Whether the account's plan (as the service told at sign-in) includes database backups.</summary>
        public bool Enabled
        {
            // Zero allowed backups, either from the sign-in information or because features has no
            // backups, disables the feature.
            get { return DatabaseBackupsAllowed > 0; }
        }

        public ILoggedUserContext LoggedUserContext { get; private set; }

        public IDatabaseBackupConfiguration BackupConfiguration
        {
            get { return configuration; }
        }

        private int DatabaseBackupsAllowed
        {
            get
            {
                // With BackupAvailable off, the allowance is 0 whatever the sign-in information
                // says.
                return features.BackupAvailable ? logOnInformation.DatabaseBackupsAllowed : 0;
            }
        }

        /// <summary>
        /// Adds the backup task of a database of the server the parameters name, with its root on the service;
        /// the server gets its server task with the first of its databases. A database that has a task keeps it.
        /// </summary>
        /// <exception cref="DatabaseBackupsNumberExceededException">The plan allows no more database backups.</exception>
        public void AddNewDatabaseBackupTask(string databaseName, NewDBBackupParams parameters, GuiProviderContext guiCtx)
        {
            if (parameters == null)
            {
                throw new ArgumentNullException("parameters");
            }
            lock (addLock)
            {
                string server = parameters.ServerName;
                // A database that already has a task keeps it and its settings; the new
                // parameters, AutoAddDatabases included, are ignored.
                if (configuration.GetTaskFromServer(server, databaseName) != null)
                {
                    return;
                }
                // Checked before the limit, so a missing database is reported as
                // SqlServerException rather than as the limit.
                string databasePath = RequireDatabase(server, databaseName);
                // Enabled is not checked separately: with an allowance of 0, every add throws here
                // before anything is stored.
                CheckTasksNumber();

                IDatabaseServerTask serverTask = configuration.GetServerTask(server);
                if (serverTask == null)
                {
                    // The same schedule id serves as the server's schedule for its database tasks
                    // and as the schedule for adding new databases; it is 0 when no database
                    // schedule exists.
                    long scheduleId = GetDefaultScheduleId();
                    var newServerTask = new DatabaseServerTask(server, scheduleId, scheduleId, parameters.AutoAddDatabases, parameters.AuthenticationType);
                    // The server task's own login and password stay null, so either the store
                    // holds the credentials or, for any other case, the server task has none at
                    // all.
                    newServerTask.CredentialsId = SaveCredentials(parameters.AuthenticationType, parameters.Login, parameters.Password);
                    configuration.UpdateServerBackupTask(newServerTask);
                }
                else if (parameters.AutoAddDatabases && !serverTask.AutoAddDBs)
                {
                    DatabaseServerTask changed = DatabaseServerTask.CopyOf(serverTask);
                    changed.AutoAddDBs = true;
                    configuration.UpdateServerBackupTask(changed);
                }

                // The name stored is the last segment of the path RequireDatabase returned, not
                // the databaseName argument; BackupInfoIdOnServer starts at 0 and is set on the
                // next line.
                var task = new DatabaseBackupTask(server, Path.GetFileName(databasePath), parameters.ScheduleId, parameters.AuthenticationType, 0)
                {
                    Login = parameters.Login,
                    Password = parameters.Password,
                };
                // The folder on the service is made and registered as a root before the task is
                // stored; the id is 0 only if the add action never reported one.
                task.BackupInfoIdOnServer = CreateRemoteRoot(task.Server, task.DatabaseName);
                // AddNewTask moves the login and password into the credentials store under SQL
                // Server authentication, so this object ends up carrying only the credentials id.
                configuration.AddNewTask(task, credentialsStore);
                Logger.WriteText(LoggedUserContext, "Database backup task added: " + task.Name);
            }
        }

        public void SynchronizeNow(string server, string databaseName, DBBackupOptions options, GuiProviderContext guiCtx)
        {
            SynchronizeNow(server, databaseName, options, null, guiCtx);
        }

        /// <summary>
        /// Backs the database up now: SQL Server writes the backup file into a temporary folder and the transfers
        /// upload it into the database's folder on the service, which then knows it as a backup of the database.
        /// </summary>
        public void SynchronizeNow(string server, string databaseName, DBBackupOptions options, object unknown, GuiProviderContext guiCtx)
        {
            if (!Enabled)
            {
                throw new NotSupportedException(StringResources.GetString(1875342496));
            }
            IDatabaseBackupTask task = configuration.GetTaskFromServer(server, databaseName);
            if (task == null)
            {
                throw new InvalidOperationException(string.Format("The database {0}\\{1} has no backup task.", server, databaseName));
            }
            // Without options the backup is full; the type's name also ends the file name.
            DBBackupOptions.DBBackupType type = options == null ? DBBackupOptions.DBBackupType.Full : options.Type;

            // Each run gets its own GUID-named folder, so parallel backups never write to the same
            // file and the whole folder can be deleted afterwards.
            string temporaryFolder = Path.Combine(Path.GetTempPath(), "IBardDatabaseBackup-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(temporaryFolder);
            try
            {
                // The name is the database name, the local date as yyyyMMdd, the time as HHmmss,
                // the milliseconds and the type, so a full backup of Sales is named like
                // Sales_yyyyMMdd_HHmmss_fff_Full.bak; the milliseconds separate two runs within
                // one second.
                string fileName = string.Format("{0}_{1:yyyyMMdd_HHmmss_fff}_{2}.bak", task.DatabaseName, DateTime.Now, type);
                IBardLocalPath localPath = IBardLocalPath.Wrap(Path.Combine(temporaryFolder, fileName));
                // Runs before the folder on the service is looked up, so a failed backup leaves
                // the service and the stored task untouched.
                new SqlServerInstance(task.Server).BackupDatabase(task.DatabaseName, localPath.FullPath);

                // This may make the folder on the service again and store the new id in the task
                // when the old folder is gone.
                IBardVisualRemotePath remoteFolder = GetRemoteRootPath(task);
                IUploadTransferTask upload;
                // The upload token stays held until the transfer ends, because the wait happens
                // inside this using block.
                using (ITransferToken token = transferTasksManager.GetUploadToken())
                {
                    upload = transferTasksFactory.CreateUploadTask(localPath, LocalFSInfo.Read(localPath), remoteFolder, fileName,
                        TransferAction.Upload, AddItemEffect.CopyItem, null, new RemoteFileDescription(EncryptionType.None, false, false), false,
                        token, 0, null, DateTime.Now);
                    // Waits with no time limit, so the method continues only once the upload has
                    // reached an end status.
                    transferTasksManager.ExecuteTaskImmediately(upload).WaitForCompletion(Timeout.InfiniteTimeSpan);
                }
                // Any end status other than Completed becomes an IOException, carrying the
                // transfer's Error when the task is a TransferTask.
                if (upload.Status != TransferStatus.Completed)
                {
                    var transferTask = upload as TransferTask;
                    throw new IOException(string.Format("The backup of {0} was not uploaded ({1}).", task.Name, upload.Status),
                        transferTask == null ? null : transferTask.Error);
                }
                Logger.WriteText(LoggedUserContext, string.Format("Database {0} backed up to {1}", task.Name, upload.RemotePath));
            }
            finally
            {
                // The temporary folder and the .bak file are removed whether the run succeeded or
                // not; a delete that fails with IOException is only logged, so it does not replace
                // an exception already on its way out.
                try
                {
                    Directory.Delete(temporaryFolder, true);
                }
                catch (IOException ex)
                {
                    Logger.WriteException(LoggedUserContext, ex);
                }
            }
        }

        /// <summary>
        /// Gives tasks to the server's databases that have none and that the filter allows (the auto-add of a
        /// server task), and backs each new one up.
        /// </summary>
        public void AddNewDatabasesBackups(string server, IFilter filter, GuiProviderContext guiCtx)
        {
            // Does nothing, without an error, when the plan has no database backups or the server
            // has no server task.
            if (!Enabled)
            {
                return;
            }
            IDatabaseServerTask serverTask = configuration.GetServerTask(server);
            if (serverTask == null)
            {
                return;
            }
            // The credentials come from the store when the server task has an id there; otherwise
            // the login and password kept on the server task are used.
            OrdinaryCredentials credentials = FindCredentials(serverTask.CredentialsId) as OrdinaryCredentials;
            // ScheduleId 0 gives each new task the server task's schedule; passing AutoAddDBs
            // through means AddNewDatabaseBackupTask never changes the auto-add setting.
            var parameters = new NewDBBackupParams(serverTask.Server, serverTask.AuthenticationType,
                credentials == null ? serverTask.Login : credentials.Login, credentials == null ? serverTask.Password : credentials.Password, 0, serverTask.AutoAddDBs);
            var instance = new SqlServerInstance(server);
            foreach (string databaseName in instance.GetDatabaseNames())
            {
                if (configuration.GetTaskFromServer(server, databaseName) != null)
                {
                    continue;
                }
                IBardLocalPath databasePath = IBardLocalPath.Wrap(instance.GetDatabasePath(databaseName));
                // The filter judges each database by its file path and that file's local
                // information.
                if (filter != null && !filter.Allow(databasePath, LocalFSInfo.Read(databasePath)))
                {
                    continue;
                }
                try
                {
                    AddNewDatabaseBackupTask(databaseName, parameters, guiCtx);
                }
                catch (DatabaseBackupsNumberExceededException ex)
                {
                    Logger.WriteException(LoggedUserContext, ex);
                    return;
                }
                try
                {
                    // A failed first backup is only logged: the new task stays, and the loop goes
                    // on to the next database.
                    SynchronizeNow(server, databaseName, null, guiCtx);
                }
                catch (Exception ex)
                {
                    Logger.WriteException(LoggedUserContext, ex);
                }
            }
        }

        /// <summary>
        /// Removes the task and its credentials; the service no longer counts the database's folder as a root,
        /// the backups already there stay.
        /// </summary>
        public void RemoveDatabaseBackupTask(IDatabaseBackupTask task)
        {
            if (task == null)
            {
                throw new ArgumentNullException("task");
            }
            // Uses the stored task, whose CredentialsId and BackupInfoIdOnServer are current, and
            // falls back to the given one when no task is stored.
            IDatabaseBackupTask stored = configuration.GetTaskFromServer(task.Server, task.DatabaseName) ?? task;
            configuration.RemoveTask(stored);
            // Credentials are deleted only when no remaining task or server task still uses the
            // id; the check runs after the removal, so the removed task does not count.
            if (stored.CredentialsId != 0 && credentialsStore != null && !IsCredentialsUsed(stored.CredentialsId))
            {
                credentialsStore.DeleteCredentials((int)stored.CredentialsId);
            }
            // An error while unregistering the root is only logged; the task is gone from the
            // configuration either way.
            if (stored.BackupInfoIdOnServer != 0)
            {
                try
                {
                    IRemoteAction action = actionsFactory.CreateRemoveSynchronizationRootAction(stored.BackupInfoIdOnServer, connector.Sid);
                    using (IRemoteActionSession session = connector.CreateSingleActionSession())
                    {
                        session.PerformAction(action);
                    }
                }
                catch (Exception ex)
                {
                    Logger.WriteException(LoggedUserContext, ex);
                }
            }
            Logger.WriteText(LoggedUserContext, "Database backup task removed: " + stored.Name);
        }

        private void CheckTasksNumber()
        {
            int allowed = DatabaseBackupsAllowed;
            // The count covers the tasks of all servers; with 3 allowed and 3 kept, the fourth add
            // throws, and with 0 allowed the first does.
            if (configuration.GetAllTasks().Count >= allowed)
            {
                throw new DatabaseBackupsNumberExceededException(allowed);
            }
        }

        private static string RequireDatabase(string server, string databaseName)
        {
            // A null path from the server means the database does not exist there.
            string path = new SqlServerInstance(server).GetDatabasePath(databaseName);
            if (path == null)
            {
                throw new SqlServerException(string.Format("Database '{0}' does not exist on server '{1}'.", databaseName, server));
            }
            return path;
        }

        /// <summary>The id of the default database schedule, the server tasks' schedule when they get none.</summary>
        private long GetDefaultScheduleId()
        {
            if (synchronizationDatabase == null)
            {
                return 0;
            }
            // Prefers the database schedule marked as default, then the first database schedule,
            // and gives 0 when there is none.
            var databaseSchedules = synchronizationDatabase.GetSchedulesDescriptors().Where(d => d.Type == ScheduleType.Database).ToList();
            IScheduleDescriptor schedule = databaseSchedules.FirstOrDefault(d => d.IsDefaultProfile) ?? databaseSchedules.FirstOrDefault();
            return schedule == null ? 0 : schedule.ProfileId;
        }

        private long SaveCredentials(AuthenticationType authenticationType, string login, string password)
        {
            // Gives 0, meaning no stored credentials, for any other authentication type, an empty
            // login or a missing store.
            if (authenticationType != AuthenticationType.SqlServerAuthentication || string.IsNullOrEmpty(login) || credentialsStore == null)
            {
                return 0;
            }
            return credentialsStore.SaveCredential(new OrdinaryCredentials(login, password));
        }

        private Credentials FindCredentials(long credentialsId)
        {
            return credentialsId == 0 || credentialsStore == null ? null : credentialsStore.TryFindCredentials((int)credentialsId);
        }

        private bool IsCredentialsUsed(long credentialsId)
        {
            // Looks at both the database tasks and the server tasks, since either kind can refer
            // to a credentials id.
            return configuration.GetAllTasks().Any(t => t.CredentialsId == credentialsId)
                || configuration.GetAllServerTasks().Any(t => t.CredentialsId == credentialsId);
        }

        /// <summary>The path of the task's folder on the service; a folder gone from there is made again.</summary>
        private IBardVisualRemotePath GetRemoteRootPath(IDatabaseBackupTask task)
        {
            // An id of 0 means no folder was ever recorded, so the code goes straight to making
            // one.
            if (task.BackupInfoIdOnServer != 0)
            {
                try
                {
                    // Any error from this lookup is treated like a missing folder: it is logged,
                    // and a new root is made below.
                    IRemoteFileData folder = remoteDataProvider.GetFile(task.BackupInfoIdOnServer);
                    if (folder != null && folder.IsFolder)
                    {
                        return remoteDataProvider.GetFileRemotePath(task.BackupInfoIdOnServer);
                    }
                }
                catch (Exception ex)
                {
                    Logger.WriteException(LoggedUserContext, ex);
                }
            }
            // Stores the new folder id so later runs find the folder without making it again.
            DatabaseBackupTask changed = DatabaseBackupTask.CopyOf(task);
            changed.BackupInfoIdOnServer = CreateRemoteRoot(task.Server, task.DatabaseName);
            configuration.UpdateTaskData(changed);
            return remoteDataProvider.GetFileRemotePath(changed.BackupInfoIdOnServer);
        }

        /// <summary>
        /// Makes (or finds) the database's folder "database backups folder/server/database" on the service and
        /// makes it a database root of this machine; gives its id.
        /// </summary>
        private long CreateRemoteRoot(string server, string databaseName)
        {
            // The server's folder under the database backups special folder, which the service
            // gives by server name.
            IRemoteFileData serverFolder = remoteDataProvider.GetSpecialFolder(SpecialFileType.DatabaseBackups, server);
            // A child folder that already has the database's name, compared without case, is
            // reused rather than added again.
            IRemoteFileData databaseFolder = remoteDataProvider.GetChildren(serverFolder.Id)
                .FirstOrDefault(c => c.IsFolder && string.Equals(c.Name, databaseName, StringComparison.OrdinalIgnoreCase));
            long databaseFolderId;
            if (databaseFolder != null)
            {
                databaseFolderId = databaseFolder.Id;
            }
            else
            {
                long assigned = 0;
                IAddRemoteAction addFolder = actionsFactory.CreateAddNewFolderAction(serverFolder.Id, databaseName, EncryptionType.None);
                // The new id arrives through an event raised during PerformAction; if the event
                // never fires, assigned stays 0 and 0 is returned.
                addFolder.IdAssigned += (sender, e) => assigned = e.Id;
                using (IRemoteActionSession session = connector.CreateSingleActionSession())
                {
                    session.PerformAction(addFolder);
                }
                databaseFolderId = assigned;
            }
            // Both new and reused folders are registered as database roots again, each in a
            // session of its own.
            using (IRemoteActionSession session = connector.CreateSingleActionSession())
            {
                session.PerformAction(actionsFactory.CreateUpdateDatabaseRootAction(databaseFolderId, null));
            }
            return databaseFolderId;
        }
    }
}
