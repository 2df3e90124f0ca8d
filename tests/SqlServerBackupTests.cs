/*
 * Builds a fresh setup for each test in its own temp folder: a SQL Server instance directory with
 * the Sales and Stock databases of MSSQL1, a service with its storage, a remote data provider and
 * connector for one login, and a synchronization database in the profile folder. Feature assembles
 * SQLServerBackupFeature over these. The tests check removing a task with its credentials, a
 * server task that picks up a new database when its schedule runs, and the migration of older
 * configuration.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using IBard.SQLServerDatabaseBackup;
using IBard.SQLServerDatabaseBackup.BackupConfiguration;
using IBardCoreStructure.FunctionalSubsystems.CredentialsStore;
using IBardCoreStructure.FunctionalSubsystems.DatabaseBackup;
using IBardCoreStructure.FunctionalSubsystems.DatabaseBackup.Data;
using IBardCoreStructure.FunctionalSubsystems.LocalDBManagement;
using IBardCoreStructure.FunctionalSubsystems.TransferTasksManagement;
using IBardCoreStructure.HighLevelLogic.GUI;
using IBardService;
using MiddleLayerSubsystems;
using SqlServer;
using Utils;
using Xunit;
using ZaldaVia;
using ZaldaVia.SynchronizationDatabaseWrapper;
using ZaldaVia.TaskScheduler;

namespace IBard.Core.Tests
{
    /// <summary>
    /// The SQL Server backup feature over the SQL Server stand-in, the service stand-in and the transfers.
    /// </summary>
    public class SqlServerBackupTests : IDisposable
    {
        private const string Login = "dba@example.com";
        private const string Sid = "S-1-5-21-7";
        private const string ServerName = "MSSQL1";

        /// <summary>
        /// A GUID-named folder per instance, so each test gets its own files; Dispose deletes it.
        /// </summary>
        private readonly string temp = Path.Combine(Path.GetTempPath(), "ibard-sql-" + Guid.NewGuid().ToString("N"));
        private readonly string profile;
        private readonly IBardServer service;
        private readonly RemoteDataProvider remote;
        private readonly RSyncConnector connector;
        private readonly SynchronizationDatabase syncDatabase;
        private readonly TransferTasksManager transfers = new TransferTasksManager(null);

        public SqlServerBackupTests()
        {
            profile = Path.Combine(temp, "profile");
            // SqlServerInstance.Directory is static, so it is set here before AddDatabase reads it
            // and reset to null in Dispose.
            SqlServerInstance.Directory = Path.Combine(temp, "sql");
            AddDatabase("Sales", "sales rows");
            AddDatabase("Stock", "stock rows");
            service = new IBardServer(Path.Combine(temp, "server"));
            remote = new RemoteDataProvider(service, Login, Sid);
            connector = new RSyncConnector(service, Login, Sid);
            syncDatabase = new SynchronizationDatabase(profile);
        }

        /// <summary>
        /// xUnit calls Dispose after each test; the transfers and the synchronization database are
        /// closed before the folder they use is deleted.
        /// </summary>
        public void Dispose()
        {
            transfers.Dispose();
            syncDatabase.Dispose();
            SqlServerInstance.Directory = null;
            Directory.Delete(temp, true);
        }

        /// <summary>
        /// Each database gets a folder holding its data file and a log file named after it.
        /// </summary>
        private void AddDatabase(string name, string rows)
        {
            string folder = Path.Combine(SqlServerInstance.Directory, ServerName, name);
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, name + ".mdf"), rows);
            File.WriteAllText(Path.Combine(folder, name + "_log.ldf"), "log of " + name);
        }

        private SQLServerBackupFeature Feature()
        {
            // The log-on supplies the user information and feature set passed to the feature; the
            // tests that call Feature set a paid plan first.
            LogOnResult logOn = service.LogOn(Login, Sid);
            // Crypting properties from a fixed secret and the login feed the stream decorators of
            // the transfer factory.
            var crypting = CryptingProperties.FromSecret("secret", Login);
            var factory = new TransferTasksFactory(connector, remote, new ActionsAbstractFactory(),
                new StreamDecoratorProviderFactory(crypting, true), new SynchronizationDatabaseHandlesManager(syncDatabase), null);
            // Each call builds a new feature over the same profile, synchronization database and
            // transfers.
            return new SQLServerBackupFeature(new UserContext(profile), logOn.Information, logOn.Features,
                new DatabaseBackupConfiguration(profile), new CredentialsStore(profile), syncDatabase,
                remote, connector, new ActionsAbstractFactory(), transfers, factory);
        }

        private static NewDBBackupParams Params(bool autoAdd = false)
        {
            return new NewDBBackupParams(ServerName, AuthenticationType.SqlServerAuthentication, "sa", "pa55", 0, autoAdd);
        }

        /// <summary>
        /// The details must list exactly one file, which is downloaded and unpacked by
        /// SqlServerBackupFile.Read into a map of file names to bytes; the stored database name
        /// must match, and the .mdf bytes come back as UTF-8 text.
        /// </summary>
        private string BackedUpRows(string databaseName)
        {
            var details = (RemoteDatabaseBackupDetails)remote.GetDatabaseBackupDetails(ServerName, databaseName);
            RemoteDatabaseFileData file = details.Files.Single();
            string name;
            IDictionary<string, byte[]> files = SqlServerBackupFile.Read(connector.DownloadFileContent(file.FileId, null), out name);
            Assert.Equal(databaseName, name);
            return Encoding.UTF8.GetString(files[databaseName + ".mdf"]);
        }

        /// <summary>Runs the server task's schedule as its Windows task does: ScheduleFacade.RunTrigger with one of its triggers.</summary>
        private void RunServerSchedule(SQLServerBackupFeature feature)
        {
            // Takes the first trigger of the server task's schedule and runs it through a
            // ScheduleFacade built over the same synchronization database and feature.
            long scheduleId = feature.BackupConfiguration.GetServerTask(ServerName).ScheduleId;
            long triggerId = syncDatabase.GetTriggerIdsForSchedule(scheduleId).First();
            var naming = new TriggerNamingService("profilehash");
            var localStore = new WindowsTasksPersistance(syncDatabase, feature, new TriggersConverter(naming), naming, Login, "profilehash");
            new ScheduleFacade(syncDatabase, localStore, null, null, feature, 10).RunTrigger(triggerId, null, feature);
        }

        [Fact]
        public void RemovingATaskRemovesItFromTheConfigurationAndItsCredentials()
        {
            service.SetPaidPlanForTests(Login);
            SQLServerBackupFeature feature = Feature();
            feature.AddNewDatabaseBackupTask("Sales", Params(), GuiProviderContext.InteractiveGui);
            feature.AddNewDatabaseBackupTask("Stock", Params(), GuiProviderContext.InteractiveGui);
            IDatabaseBackupTask sales = feature.BackupConfiguration.GetTaskFromServer(ServerName, "Sales");
            Assert.Null(sales.Login); // the login went to the credentials store
            // A credentials store reopened from the profile finds the login under the task's
            // CredentialsId.
            Assert.Equal("sa", ((OrdinaryCredentials)new CredentialsStore(profile).TryFindCredentials((int)sales.CredentialsId)).Login);

            // The checks reopen the configuration and credentials store from the profile, so the
            // changes are on disk: Sales and its credentials are gone, Stock stays.
            feature.RemoveDatabaseBackupTask(sales);

            var reopened = new DatabaseBackupConfiguration(profile);
            Assert.Null(reopened.GetTaskFromServer(ServerName, "Sales"));
            Assert.Equal(new[] { "Stock" }, reopened.GetAllTasks().Select(t => t.DatabaseName));
            Assert.Null(new CredentialsStore(profile).TryFindCredentials((int)sales.CredentialsId));
        }

        [Fact]
        public void AServerTaskWithAutoAddPicksUpANewDatabase()
        {
            service.SetPaidPlanForTests(Login);
            SQLServerBackupFeature feature = Feature();
            feature.AddNewDatabaseBackupTask("Sales", Params(autoAdd: true), GuiProviderContext.InteractiveGui);
            IDatabaseServerTask serverTask = feature.BackupConfiguration.GetServerTask(ServerName);
            Assert.True(serverTask.AutoAddDBs);

            // Orders appears only after the task was added, so only the schedule run can pick it
            // up.
            AddDatabase("Orders", "order rows");
            RunServerSchedule(feature);

            // After the run the configuration holds tasks for all three databases of the server,
            // Orders has been backed up with its rows, and the picked-up task has ScheduleId 0.
            Assert.Equal(new[] { "Orders", "Sales", "Stock" }, feature.BackupConfiguration.GetAllTasksFromServer(ServerName).Select(t => t.DatabaseName).OrderBy(n => n));
            Assert.Equal("order rows", BackedUpRows("Orders"));
            Assert.Equal(0, feature.BackupConfiguration.GetTaskFromServer(ServerName, "Orders").ScheduleId);
        }

        [Fact]
        public void MigrationGivesServersTheirTaskAndDropsSchedulesThatAreGone()
        {
            var configuration = new DatabaseBackupConfiguration(profile);
            // A task whose schedule id 987654 matches no schedule in the synchronization database.
            configuration.AddNewTask(new DatabaseBackupTask(ServerName, "Sales", 987654, AuthenticationType.WindowsAuthentication, 0), null);
            var profileConfiguration = new IBardCoreStructure.Configuration.ProfileConfiguration();

            // Migrate resets the dangling schedule id to 0, creates the server task and sets
            // CheckDBScheduleFrequency in the profile configuration.
            new SQLServerBackupMigration(configuration, profileConfiguration, syncDatabase).Migrate();

            Assert.Equal(0, configuration.GetTaskFromServer(ServerName, "Sales").ScheduleId);
            Assert.NotNull(configuration.GetServerTask(ServerName));
            Assert.True(profileConfiguration.CheckDBScheduleFrequency);
        }

        /// <summary>
        /// Supplies only the profile folder that the feature takes from the logged user context.
        /// </summary>
        private sealed class UserContext : ILoggedUserContext
        {
            public UserContext(string profileDirPath)
            {
                ProfileDirPath = profileDirPath;
            }

            public string ProfileDirPath { get; private set; }
        }
    }
}
