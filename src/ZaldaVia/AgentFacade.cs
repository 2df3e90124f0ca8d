/*
 * Builds the agent for one login: the constructor turns a hash of the login into a profile
 * directory, points the log there, signs in, and wires the subsystems over one shared server,
 * synchronization database, handles manager, transfer queue and actions factory. The recovery
 * configuration is handed out empty and filled in once the facades it needs exist, and only then
 * are the recovery factories added. Start runs the one-time recovery and migration steps before
 * the chron runner begins its periodic work; WaitForIdle and Dispose reach the synchronization and
 * transfer managers through fields.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using CFS.Facades;
using IBard.SQLServerDatabaseBackup;
using IBard.SQLServerDatabaseBackup.BackupConfiguration;
using IBardCommon;
using IBardCommon.Paths;
using IBardCore;
using IBardCore.Communication.WebServices;
using IBardCoreStructure.Configuration;
using IBardCoreStructure.CrashRecovery;
using IBardCoreStructure.FunctionalSubsystems;
using IBardCoreStructure.FunctionalSubsystems.CredentialsStore;
using IBardCoreStructure.FunctionalSubsystems.LocalDBManagement;
using IBardCoreStructure.FunctionalSubsystems.TransferTasksManagement;
using IBardCoreStructure.HighLevelLogic.BGSynchronizationManagement;
using IBardCoreStructure.HighLevelLogic.GUI;
using IBardCoreStructure.RemoteCommunication;
using IBardCoreStructure.RemoteCommunication.Actions;
using IBardCoreStructure.RemoteCommunication.RSync;
using IBardCrashRecovery;
using IBardGui;
using IBardRemoteActions.EventServer;
using IBardRemoteActions.TransferTasksResore;
using IBardRemoteActions.Utils;
using IBardService;
using MiddleLayerSubsystems;
using SqlServer;
using Utils;
using Utils.Chronic;
using ZaldaVia.Actions;
using ZaldaVia.AgentFacadeHelpers;
using ZaldaVia.RecoveryInfo;
using ZaldaVia.SynchronizationDatabaseWrapper;
using ZaldaVia.TaskScheduler;
using ZaldaVia.TaskScheduler.Migration;
using ScheduledTasks = global::TaskScheduler.ScheduledTasks;

namespace ZaldaVia
{
    /// <summary>
    /// The agent: signs in, creates its parts over the service and the local state of the profile,
    /// and holds the facades the GUI calls.
    /// </summary>
    public class AgentFacade : IDisposable
    {
        /// <summary>
        /// Handed to the schedule facade as its schedule limit.
        /// </summary>
        private const int MaxSchedulesAmount = 100;
        /// <summary>
        /// The synchronization manager's rescan period: five minutes.
        /// </summary>
        private static readonly TimeSpan RescanPeriod = TimeSpan.FromMinutes(5);

        /// <summary>
        /// Servants are added to it only in Start, after the one-time work, and it is the first
        /// thing disposed in Dispose.
        /// </summary>
        private readonly ChronRunner chronRunner = new ChronRunner();
        private readonly TransferTasksManager transferTasksManager;
        private readonly SynchronizationManager synchronizationManager;
        private readonly RemovedSynchronizationChronServant removedSynchronizationServant;
        private readonly AgentStartHelper startHelper;

        public AgentFacade(AgentSettings settings)
        {
            // Set on the types rather than on this instance, before any part that might read them
            // is created.
            ScheduledTasks.Directory = settings.ScheduledTasksDirectory;
            SqlServerInstance.Directory = settings.SqlServerDirectory;
            // The profile directory is ProfilesDirectory joined with the 16-character login hash;
            // CreateDirectory does nothing when it already exists.
            ProfileHash = GetProfileHash(settings.Login);
            ProfileDirectory = Path.Combine(settings.ProfilesDirectory, ProfileHash);
            Directory.CreateDirectory(ProfileDirectory);
            // LogFilePath is static, so from here on even the context-free log calls of the whole
            // process write to this profile's log file.
            Logger.LogFilePath = Path.Combine(ProfileDirectory, Logger.LogFileName);
            // Shared by the recovery manager, the transfer parts, the facades and the migration,
            // so each resolves the same profile directory.
            var loggedUserContext = new LoggedUserContext(ProfileDirectory);
            Gui = new ConsoleGuiDispatcher();

            Server = new IBardServer(settings.ServerDirectory);
            // There is no catch, so a failed sign-in ends the constructor with the profile
            // directory and log already set up; the result's Information and Features feed several
            // parts below.
            LogOnResult logOn = Server.LogOn(settings.Login, settings.MachineSid);
            var remoteDataProvider = new RemoteDataProvider(Server, settings.Login, settings.MachineSid);
            var springApiClient = new SpringApiClient(Server, settings.Login);
            var staticDataProvider = new StaticDataProvider(Server);
            var rsyncConnector = new RSyncConnector(Server, settings.Login, settings.MachineSid);
            var actionsFactory = new ActionsAbstractFactory();

            // Kept in the profile directory, and this one instance is handed to the parts below.
            SynchronizationDatabase = new SynchronizationDatabase(ProfileDirectory);
            var handlesManager = new SynchronizationDatabaseHandlesManager(SynchronizationDatabase);
            var fileSystemHandlesManager = new FileSystemHandlesManager(remoteDataProvider);
            var sourceAccessManager = new SourceAccessManager();
            var credentialsStore = new CredentialsStore(ProfileDirectory);
            var recoveryConfiguration = new IBardRecoveryConfiguration();
            // Gets recoveryConfiguration while it is still empty; the same object is filled in
            // below, and the manager sees that through its reference.
            CrashRecoveryManager = new CrashRecoveryManager(ProfileDirectory, recoveryConfiguration, loggedUserContext);

            // Encrypted elements get a key derived from the profile secret with the login as salt;
            // when the secret is created here it is the 44-character base-64 text of 32 random
            // bytes, so FromSecret yields a key, not keyless properties.
            var streamDecoratorProviderFactory = new StreamDecoratorProviderFactory(
                CryptingProperties.FromSecret(GetProfileSecret(ProfileDirectory), settings.Login), logOn.Information.EncryptionAvailable);
            // The one transfer queue: shared by the tasks factory, the synchronization manager,
            // the backup feature, the user actions and the recovery factory, and waited on and
            // disposed through this field.
            transferTasksManager = new TransferTasksManager(loggedUserContext);
            var transferTasksFactory = new TransferTasksFactory(rsyncConnector, remoteDataProvider, actionsFactory,
                streamDecoratorProviderFactory, handlesManager, loggedUserContext);
            synchronizationManager = new SynchronizationManager(SynchronizationDatabase, handlesManager, sourceAccessManager,
                remoteDataProvider, rsyncConnector, actionsFactory, transferTasksManager, transferTasksFactory, RescanPeriod);

            var profileConfiguration = new ProfileConfiguration();
            var databaseBackupConfiguration = new DatabaseBackupConfiguration(ProfileDirectory);
            SqlServerBackupFeature = new SQLServerBackupFeature(loggedUserContext, logOn.Information, logOn.Features,
                databaseBackupConfiguration, credentialsStore, SynchronizationDatabase, remoteDataProvider, rsyncConnector,
                actionsFactory, transferTasksManager, transferTasksFactory);

            // Built before the user actions, which take it as an argument.
            UserQueries = new UserQueriesFacade(fileSystemHandlesManager, Gui, SynchronizationDatabase, remoteDataProvider,
                logOn.Information, sourceAccessManager, loggedUserContext, springApiClient, new Consumer());
            UserActions = new UserActionsFacade(Gui, CrashRecoveryManager, handlesManager, SynchronizationDatabase, rsyncConnector,
                transferTasksManager, new UploadTasksStatistics(), UserQueries, transferTasksFactory, actionsFactory, remoteDataProvider,
                staticDataProvider, springApiClient, synchronizationManager, new IBardFilesExecutionManager(ProfileDirectory),
                streamDecoratorProviderFactory, logOn.Information, sourceAccessManager, loggedUserContext);

            // Names triggers from the profile hash; the same service goes to the converter and the
            // persistence so both use one scheme.
            var namingService = new TriggerNamingService(ProfileHash);
            var windowsTasks = new WindowsTasksPersistance(SynchronizationDatabase, SqlServerBackupFeature,
                new TriggersConverter(namingService), namingService, settings.Login, ProfileHash);
            Schedules = new ScheduleFacade(SynchronizationDatabase, windowsTasks, new RsyncSchedulesPersistance(actionsFactory, rsyncConnector),
                CrashRecoveryManager, SqlServerBackupFeature, MaxSchedulesAmount);
            TaskManagement = new TaskManagementFacade(SqlServerBackupFeature, UserQueries, UserActions, remoteDataProvider, Schedules, Gui,
                SynchronizationDatabase, CrashRecoveryManager, handlesManager, rsyncConnector, actionsFactory, synchronizationManager,
                sourceAccessManager, credentialsStore, loggedUserContext, logOn.Features, profileConfiguration);
            // Gets the backup configuration twice: under its current file and under OldFileName.
            SchedulesMigration = new EnhencedSchedulesMigrationPerformer(SynchronizationDatabase, databaseBackupConfiguration,
                new DatabaseBackupConfiguration(ProfileDirectory, DatabaseBackupConfiguration.OldFileName), Schedules, Gui,
                staticDataProvider, profileConfiguration, credentialsStore, loggedUserContext);

            // Filled only now because the facades it points to are created after the recovery
            // manager; the manager and both factories that take it share this object.
            recoveryConfiguration.SchedulesFacade = Schedules;
            recoveryConfiguration.UserQueriesFacade = UserQueries;
            recoveryConfiguration.AccessManager = sourceAccessManager;
            recoveryConfiguration.SynchronizationDatabase = SynchronizationDatabase;
            recoveryConfiguration.ActionsAbstractFactory = actionsFactory;
            recoveryConfiguration.RsyncConnector = rsyncConnector;
            recoveryConfiguration.BackgroundSynchronizationManager = synchronizationManager;
            // Kept in a local because the start helper needs it too.
            var transferRecoveryFactory = new TransferTasksRecoveryFactory(recoveryConfiguration, transferTasksFactory, transferTasksManager,
                new DownloadOverwriteDecisionProvider(Gui, false));
            // Seven factories are registered; the last one is the transfer factory built above.
            CrashRecoveryManager.AddFactory(new DummyVersionControlRecoveryFactory());
            CrashRecoveryManager.AddFactory(new DisableBackupRecoveryFactory());
            CrashRecoveryManager.AddFactory(new MoveInIBardRecoveryFactory());
            CrashRecoveryManager.AddFactory(new TwoWaySynchronizationRecoveryInfoFactory(recoveryConfiguration, synchronizationManager));
            CrashRecoveryManager.AddFactory(new SynchronizationToIBardRecoveryFactory());
            CrashRecoveryManager.AddFactory(new BackupToIBardRecoveryInfoFactory());
            CrashRecoveryManager.AddFactory(transferRecoveryFactory);

            // The servants are built here but join the chron runner only in Start.
            CrashRecoveryServant = new CrashRecoveryChronServant(CrashRecoveryManager);
            UserMessagesServant = new UserMessagesChronServant(UserQueries, Gui);
            removedSynchronizationServant = new RemovedSynchronizationChronServant(SynchronizationDatabase, remoteDataProvider, synchronizationManager);
            // Run once by Start, after the start-time recovery cycle and before the after-crash
            // cycle.
            startHelper = new AgentStartHelper(synchronizationManager, transferRecoveryFactory, CrashRecoveryManager,
                removedSynchronizationServant, UserMessagesServant, CrashRecoveryServant);
        }

        public string ProfileHash { get; private set; }
        public string ProfileDirectory { get; private set; }
        public ConsoleGuiDispatcher Gui { get; private set; }
        public IBardServer Server { get; private set; }
        public SynchronizationDatabase SynchronizationDatabase { get; private set; }
        public CrashRecoveryManager CrashRecoveryManager { get; private set; }
        public SQLServerBackupFeature SqlServerBackupFeature { get; private set; }
        public UserQueriesFacade UserQueries { get; private set; }
        public UserActionsFacade UserActions { get; private set; }
        public TaskManagementFacade TaskManagement { get; private set; }
        public ScheduleFacade Schedules { get; private set; }
        public EnhencedSchedulesMigrationPerformer SchedulesMigration { get; private set; }
        public CrashRecoveryChronServant CrashRecoveryServant { get; private set; }
        public UserMessagesChronServant UserMessagesServant { get; private set; }

        public ISynchronizationManager SynchronizationManager
        {
            get { return synchronizationManager; }
        }

        /// <summary>The profile's id in the names of its Windows tasks and on the -task command line.</summary>
        public static string GetProfileHash(string login)
        {
            using (var sha1 = SHA1.Create())
            {
                // Lower-casing first makes logins that differ only in case share one profile; a
                // null login throws here.
                byte[] hash = sha1.ComputeHash(Encoding.UTF8.GetBytes(login.ToLowerInvariant()));
                // Keeps the first 8 of the 20 hash bytes, written as hex with the dashes removed:
                // bytes 0A 1B ... give "0A1B...", 16 characters in all.
                return BitConverter.ToString(hash, 0, 8).Replace("-", string.Empty);
            }
        }

        /// <summary>
        /// The profile's own random secret of encrypted elements, made at the profile's first start and kept in its directory.
        /// </summary>
        private static string GetProfileSecret(string profileDirectory)
        {
            // The file lives beside the log in the profile directory; an existing file is read
            // back as it is.
            string path = Path.Combine(profileDirectory, "profile.secret");
            if (!File.Exists(path))
            {
                // Made only when the file is missing, so the secret, and with it the derived key,
                // stays the same across starts.
                byte[] secret = new byte[CryptingProperties.KeySize];
                using (RandomNumberGenerator random = RandomNumberGenerator.Create())
                {
                    random.GetBytes(secret);
                }
                File.WriteAllText(path, Convert.ToBase64String(secret));
            }
            return File.ReadAllText(path);
        }

        /// <summary>
        /// The agent run: crash recovery at start, the start helper, schedule migration and validation,
        /// the default two-way task, the chron servants and background synchronization of the roots.
        /// </summary>
        public void Start()
        {
            // One-time recovery comes first: the start-time cycle, then the start helper, then the
            // after-crash and session-init cycles.
            CrashRecoveryServant.DoImmediateWork(CrashRecoveryCycleType.CrashRecoveryOnApplicationStart);
            startHelper.Run();
            CrashRecoveryServant.DoImmediateWork(CrashRecoveryCycleType.AfterCrash);
            CrashRecoveryServant.DoImmediateWork(CrashRecoveryCycleType.SessionInit);
            // Schedules are migrated before the database schedules are validated, and both happen
            // before the default backup task is considered.
            SchedulesMigration.Perform();
            SchedulesMigration.ValidateDBSchedule();
            TaskManagement.AddDefaultBackupTaskIfNecessary();
            // Roots are loaded from the database before the periodic servants are added.
            synchronizationManager.AddRootsFromDatabase(true);
            chronRunner.Add(CrashRecoveryServant);
            chronRunner.Add(UserMessagesServant);
            chronRunner.Add(removedSynchronizationServant);
            // The runner is started only after all three servants are added and the one-time work
            // is done.
            chronRunner.Start();
        }

        /// <summary>Waits until the background synchronization and the transfer queue have nothing left to do.</summary>
        public bool WaitForIdle(TimeSpan timeout)
        {
            // The && means the transfer queue is waited on only if synchronization became idle,
            // and each wait gets the full timeout: with 10 seconds the call can take up to about
            // 20.
            return synchronizationManager.WaitForIdle(timeout) && transferTasksManager.WaitForIdle(timeout);
        }

        public void Dispose()
        {
            // The runner goes first, before the managers its servants were built over; the user
            // queries facade is terminated before it is shut down.
            chronRunner.Dispose();
            synchronizationManager.Dispose();
            transferTasksManager.Dispose();
            UserQueries.Terminate();
            UserQueries.Shutdown();
        }
    }
}
