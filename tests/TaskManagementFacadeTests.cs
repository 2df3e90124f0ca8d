using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using IBardCommon.Paths;
using IBardCoreStructure.DataElements;
using IBardCoreStructure.FunctionalSubsystems.Crypt;
using IBardCoreStructure.FunctionalSubsystems.LocalDBManagement;
using IBardCoreStructure.FunctionalSubsystems.CredentialsStore;
using IBardCoreStructure.FunctionalSubsystems.DatabaseBackup;
using IBardCoreStructure.FunctionalSubsystems.DatabaseBackup.Data;
using IBardCoreStructure.HighLevelLogic.BGSynchronizationManagement;
using IBardCoreStructure.HighLevelLogic.Exceptions;
using IBardCoreStructure.HighLevelLogic.GUI;
using IBardCoreStructure.TaskScheduler;
using Xunit;
using ZaldaVia;
using ZaldaVia.RecoveryInfo;
using ZaldaVia.SynchronizationDatabaseWrapper;

namespace IBard.Core.Tests
{
    /// <summary>The TaskManagementFacade jobs through the agent AgentFacade builds.</summary>
    public class TaskManagementFacadeTests
    {
        /// <summary>
        /// The remote folder named by TestAgent's default login; every remote target in these tests
        /// is combined beneath it.
        /// </summary>
        private static readonly IBardVisualRemotePath UserRoot = IBardVisualRemotePath.Wrap("/user@example.com");

        /// <summary>
        /// The schedule id is the ProfileId of the default BackupTask schedule, and the filter is
        /// the database's default filter, so the root created is expected to carry that schedule
        /// (checked in the first test). Encryption is off and synchronizeNow passes straight
        /// through; only the first test sets it to true and then waits for the upload.
        /// </summary>
        private static NewFilesBackupParams Params(AgentFacade agent, bool synchronizeNow = false)
        {
            long scheduleId = agent.Schedules.GetDefaultSchedule(ScheduleType.BackupTask).ProfileId;
            return new NewFilesBackupParams(EncryptionType.None, false, false, scheduleId, agent.SynchronizationDatabase.GetDefaultFilter().Id, synchronizeNow);
        }

        private static IBardService.RemoteDataProvider Remote(TestAgent test)
        {
            return new IBardService.RemoteDataProvider(test.Agent.Server, test.Settings.Login, test.Settings.MachineSid);
        }

        private static IBardLocalPath Folder(TestAgent test, string name)
        {
            // Directory.CreateDirectory does nothing when the folder already exists, so calling
            // Folder twice with the same name returns the same path; the Music test relies on
            // this.
            string path = Path.Combine(test.Local, name);
            Directory.CreateDirectory(path);
            return IBardLocalPath.Wrap(path);
        }

        /// <summary>Each count TasksInProgressChanged gives; the last must be 0.</summary>
        private static List<int> Counts(AgentFacade agent)
        {
            var counts = new List<int>();
            // Only events raised after this subscription are recorded. Callers must subscribe
            // before the action they measure; the removal test subscribes after WaitForIdle so
            // that the earlier adds are left out.
            agent.TaskManagement.TasksInProgressChanged += (s, e) => counts.Add(e.TasksInProgress);
            return counts;
        }

        private static void AddBackup(AgentFacade agent, IBardLocalPath local, bool synchronizeNow = false, IBardVisualRemotePath parent = null)
        {
            using (var handle = agent.UserQueries.ObtainFileSystemHandle(parent ?? UserRoot))
            {
                agent.TaskManagement.AddFilesBackupTasks(handle, Params(agent, synchronizeNow), GuiProviderContext.InteractiveGui, local);
            }
        }

        [Fact]
        public void FilesBackupTaskBecomesARootOnTheServiceAndInTheDatabaseAndIsSynchronized()
        {
            // Paid is called before Open because it sets the plan on the server before the agent
            // signs in.
            using (var test = new TestAgent().Paid())
            {
                var agent = test.Open();
                test.WriteFile("Docs/a.txt", "alpha");
                var counts = Counts(agent);
                IBardLocalPath docs = IBardLocalPath.Wrap(Path.Combine(test.Local, "Docs"));

                // synchronizeNow is true here, so the upload of a.txt is expected without a
                // scheduled run.
                AddBackup(agent, docs, synchronizeNow: true);

                Assert.True(agent.WaitForIdle(TestAgent.Wait));
                Assert.Equal(0, counts.Last());
                // A 1 among the counts shows the task was reported as in progress at some point;
                // the last count of 0 shows it finished.
                Assert.Contains(1, counts);
                ISynchronizationRoot root = agent.SynchronizationDatabase.GetRootNode(docs);
                Assert.Equal(UserRoot.Combine("Docs"), root.TargetRemotePath);
                Assert.Equal(agent.Schedules.GetDefaultSchedule(ScheduleType.BackupTask).ProfileId, root.ScheduleID);
                Assert.False(root.TwoWaySync);
                Assert.Contains(Remote(test).GetSynchronizedRoots(), r => r.Name == "Docs");
                // WatchedRoots is read through a cast to the concrete SynchronizationManager.
                Assert.Contains(docs, ((SynchronizationManager)agent.SynchronizationManager).WatchedRoots);
                Assert.True(agent.UserQueries.IsExists(IBardVisualRemotePath.Wrap("/user@example.com/Docs/a.txt")));
            }
        }

        [Fact]
        public void FilesBackupTaskWithoutThePaidPlanIsRefused()
        {
            using (var test = new TestAgent())
            {
                var agent = test.Open();
                // Without Paid the add throws NotSupportedException, even though Folder has
                // already created the local folder.
                Assert.Throws<NotSupportedException>(() => AddBackup(agent, Folder(test, "Docs")));
            }
        }

        [Fact]
        public void FilesBackupTaskIsRefusedWhereItWouldClashWithRootsSharingOrPrivileges()
        {
            using (var test = new TestAgent().Paid())
            {
                var agent = test.Open();
                // Creates the existing Docs root that the following cases clash with.
                AddBackup(agent, Folder(test, "Docs"));
                // The sub-user is needed later, both as the share recipient and as the new owner.
                test.Agent.Server.AddSubuser(test.Settings.Login, "other@example.com");

                // The target parent is the already synchronized remote Docs, so a root inside
                // another root is refused.
                Assert.Throws<AddToSynchronizedDirectoryException>(() => AddBackup(agent, Folder(test, "Inner"), parent: UserRoot.Combine("Docs")));
                Assert.Throws<OverwriteSynchronizedElementsException>(() => AddBackup(agent, Folder(test, "Other/Docs")));
                AddBackup(agent, IBardLocalPath.Wrap(test.Local)); // contains the Docs root: shown, not added
                Assert.Contains(agent.Gui.Gui.Calls, c => c.StartsWith("PostBackgroundMessage"));
                // The Team folder is shared with the sub-user, so a backup into it clashes with
                // that sharing.
                agent.UserActions.CreateFolder(UserRoot, "Team", EncryptionType.None, GuiProviderContext.InteractiveGui);
                agent.UserActions.ShareFile(UserRoot.Combine("Team"), "other@example.com", true, true, GuiProviderContext.InteractiveGui);
                Assert.Throws<ConcurrentSharingAndSynchronizationException>(() => AddBackup(agent, Folder(test, "Shared"), parent: UserRoot.Combine("Team")));
                agent.UserActions.CreateFolder(UserRoot, "Theirs", EncryptionType.None, GuiProviderContext.InteractiveGui);
                // Ownership is moved to the sub-user for Theirs and also for UserRoot itself.
                foreach (var path in new[] { UserRoot.Combine("Theirs"), UserRoot })
                {
                    using (var handle = agent.UserQueries.ObtainFileSystemHandle(path))
                    {
                        agent.UserActions.ChangeFileOwner(handle, "other@example.com");
                    }
                }
                // The agent is reopened so it reloads the changed ownership.
                agent = test.Open();
                Assert.Throws<NoWritePrivilageException>(() => AddBackup(agent, Folder(test, "Mine"), parent: UserRoot.Combine("Theirs")));

                // Of all the attempts only the first Docs root was stored.
                Assert.Single(agent.SynchronizationDatabase.GetRootElements());
            }
        }

        [Fact]
        public void ANameClashAsksTheGuiToOverwriteChangeNameOrCancel()
        {
            using (var test = new TestAgent().Paid())
            {
                var agent = test.Open();
                agent.UserActions.CreateFolder(UserRoot, "Photos", EncryptionType.None, GuiProviderContext.InteractiveGui);
                agent.UserActions.CreateFolder(UserRoot, "Music", EncryptionType.None, GuiProviderContext.InteractiveGui);
                // A folder with this name already exists on the remote side, so the add asks
                // whether to overwrite.
                agent = test.Open(); // a fresh cached tree with the folders
                IBardLocalPath photos = Folder(test, "Photos");

                // Answering No at the first question cancels the add, leaving no root behind.
                agent.Gui.Gui.YesNoAnswer = YesNoDialogResult.No;
                AddBackup(agent, photos);
                Assert.Empty(agent.SynchronizationDatabase.GetRootElements());
                // With Yes the existing remote Photos is overwritten and used as the root target.
                agent.Gui.Gui.YesNoAnswer = YesNoDialogResult.Yes;
                AddBackup(agent, photos);

                Assert.Equal(UserRoot.Combine("Photos"), agent.SynchronizationDatabase.GetRootNode(photos).TargetRemotePath);
                Assert.Equal(new[] { "Photos" }, Remote(test).GetSynchronizedRoots().Select(r => r.Name));
                Assert.Equal(3, agent.Gui.Gui.Calls.Count(c => c.StartsWith("ShowYesNoDialog"))); // overwrite? change name? then overwrite?

                // Queued answers are given to the next dialogs in order: No to overwrite, then Yes
                // to change name. The assertions below expect a new remote folder named Music (2).
                agent.Gui.Gui.NextYesNoAnswers.Enqueue(YesNoDialogResult.No);
                agent.Gui.Gui.NextYesNoAnswers.Enqueue(YesNoDialogResult.Yes);
                AddBackup(agent, Folder(test, "Music"));
                Assert.True(agent.UserQueries.IsExists(UserRoot.Combine("Music (2)")));
                // Folder returns the same Music path created just above.
                Assert.Equal(UserRoot.Combine("Music"), agent.SynchronizationDatabase.GetRootNode(Folder(test, "Music")).TargetRemotePath);
            }
        }

        [Fact]
        public void AFolderAnotherMachineMadeSinceTheLastListingIsANameClash()
        {
            using (var test = new TestAgent().Paid())
            using (var otherMachine = new TestAgent(machineSid: "S-1-5-21-2"))
            {
                var agent = test.Open();
                // This listing is taken before the other machine creates Photos, so the agent's
                // cached tree lacks it.
                Assert.False(agent.UserQueries.IsExists(UserRoot.Combine("Photos")));
                // Set before Open, so both agents use the same server folder.
                otherMachine.Settings.ServerDirectory = test.Settings.ServerDirectory;
                otherMachine.Open().UserActions.CreateFolder(UserRoot, "Photos", EncryptionType.None, GuiProviderContext.InteractiveGui);

                // The clash is still detected despite the stale listing; declining it leaves no
                // root.
                agent.Gui.Gui.YesNoAnswer = YesNoDialogResult.No;
                AddBackup(agent, Folder(test, "Photos"));
                Assert.Empty(agent.SynchronizationDatabase.GetRootElements());
            }
        }

        private static void AddNetwork(AgentFacade agent, IBardLocalPath local)
        {
            long scheduleId = agent.Schedules.GetDefaultSchedule(ScheduleType.BackupTask).ProfileId;
            using (var handle = agent.UserQueries.ObtainFileSystemHandle(UserRoot))
            {
                // The schedule is the default BackupTask one, the filter is null, and the
                // credentials are netuser and pw. These credentials are later found in the
                // CredentialsStore through the root's CredentialsId.
                agent.TaskManagement.AddNetworkLocationBackupTask(handle, local,
                    new NewNetworkLocationBackupParams(EncryptionType.None, false, false, scheduleId, null, false, "netuser", "pw", true), GuiProviderContext.InteractiveGui);
            }
        }

        private static void AddDatabases(TestAgent test, params string[] names)
        {
            foreach (string name in names)
            {
                Directory.CreateDirectory(Path.Combine(test.Settings.SqlServerDirectory, "MSSQL1", name));
                File.WriteAllText(Path.Combine(test.Settings.SqlServerDirectory, "MSSQL1", name, name + ".mdf"), "rows of " + name);
            }
            // Tasks are added through test.Agent, the agent returned by the latest Open, for
            // instance MSSQL1 with SQL Server authentication.
            test.Agent.TaskManagement.AddDatabasesBackupTasks(names.ToList(),
                new NewDBBackupParams("MSSQL1", AuthenticationType.SqlServerAuthentication, "sa", "pa55", 0, false), GuiProviderContext.InteractiveGui);
        }

        [Fact]
        public void TheDefaultTwoWayTaskIsMadeOnceAndATwoWayTaskIsSynchronized()
        {
            using (var test = new TestAgent().Paid())
            {
                var agent = test.Open();
                var counts = Counts(agent);
                agent.TaskManagement.AddDefaultBackupTaskIfNecessary();
                // The second call must not add another root, as Assert.Single checks below.
                agent.TaskManagement.AddDefaultBackupTaskIfNecessary();
                IBardLocalPath twoWay = agent.TaskManagement.DefaultTwoWayLocalPath;
                // The default two-way folder lies in the profile directory, under the server's
                // TwoWaySyncFolderName.
                Assert.Equal(Path.Combine(agent.ProfileDirectory, IBardService.IBardServer.TwoWaySyncFolderName), twoWay.FullPath);
                Assert.True(Directory.Exists(twoWay.FullPath));
                Assert.True(agent.SynchronizationDatabase.GetRootNode(twoWay).TwoWaySync);
                Assert.Single(agent.SynchronizationDatabase.GetRootElements());

                test.WriteFile("Both/b.txt", "beta");
                IBardLocalPath both = IBardLocalPath.Wrap(Path.Combine(test.Local, "Both"));
                using (var handle = agent.UserQueries.ObtainFileSystemHandle(UserRoot))
                {
                    // The schedule and filter are null and synchronizeNow is true; the root is
                    // expected to be two-way and to upload b.txt.
                    agent.TaskManagement.AddFilesTwoWaySynchronizationTasks(handle, new NewFilesBackupParams(EncryptionType.None, false, false, null, null, true),
                        GuiProviderContext.InteractiveGui, false, both);
                }

                Assert.True(agent.WaitForIdle(TestAgent.Wait));
                Assert.True(agent.SynchronizationDatabase.GetRootNode(both).TwoWaySync);
                Assert.True(agent.UserQueries.IsExists(UserRoot.Combine("Both").Combine("b.txt")));
                Assert.Equal(0, counts.Last());
            }
        }

        [Fact]
        public void NetworkLocationTaskKeepsItsCredentialsAndAMissingLocationIsShown()
        {
            using (var test = new TestAgent().Paid())
            {
                var agent = test.Open();
                var counts = Counts(agent);
                IBardLocalPath net = Folder(test, "Net");

                AddNetwork(agent, net);
                // The Gone folder is never created, so this add is reported through
                // ShowErrorMessage and stores no root.
                AddNetwork(agent, IBardLocalPath.Wrap(Path.Combine(test.Local, "Gone")));

                ISynchronizationRoot root = agent.SynchronizationDatabase.GetRootNode(net);
                // The root keeps only a CredentialsId, and the login is read back from the
                // CredentialsStore file in the profile directory.
                Assert.Equal("netuser", ((OrdinaryCredentials)new CredentialsStore(agent.ProfileDirectory).TryFindCredentials(root.CredentialsId.Value)).Login);
                Assert.Equal(new[] { "Net" }, Remote(test).GetSynchronizedRoots().Select(r => r.Name));
                Assert.Single(agent.SynchronizationDatabase.GetRootElements());
                Assert.Contains(agent.Gui.Gui.Calls, c => c.StartsWith("ShowErrorMessage"));
                Assert.Equal(0, counts.Last());
            }
        }

        [Fact]
        public void RemovingTasksDropsRootsTheirCredentialsAndDatabaseTasks()
        {
            using (var test = new TestAgent().Paid())
            {
                var agent = test.Open();
                IBardLocalPath net = Folder(test, "Net");
                AddNetwork(agent, net);
                AddDatabases(test, "Sales");
                // The agent must be idle before Counts subscribes, so only the removal's progress
                // is recorded.
                Assert.True(agent.WaitForIdle(TestAgent.Wait));
                ISynchronizationRoot root = agent.SynchronizationDatabase.GetRootNode(net);
                var counts = Counts(agent);

                // One list mixes a synchronization root and a SQL Server task, since both are
                // IBackupTask.
                agent.TaskManagement.RemoveBackupTasks(new List<IBackupTask> { root, agent.SqlServerBackupFeature.BackupConfiguration.GetTaskFromServer("MSSQL1", "Sales") },
                    GuiProviderContext.InteractiveGui);

                Assert.Empty(agent.SynchronizationDatabase.GetRootElements());
                Assert.Empty(Remote(test).GetSynchronizedRoots());
                // root.CredentialsId is read from the root object obtained before the removal; the
                // store must no longer hold that id.
                Assert.Null(new CredentialsStore(agent.ProfileDirectory).TryFindCredentials(root.CredentialsId.Value));
                Assert.Empty(agent.SqlServerBackupFeature.BackupConfiguration.GetAllTasks());
                Assert.DoesNotContain(net, ((SynchronizationManager)agent.SynchronizationManager).WatchedRoots);
                Assert.Equal(0, counts.Last());
            }
        }

        [Fact]
        public void TaskCredentialsAreAddedReplacedAndRemoved()
        {
            using (var test = new TestAgent().Paid())
            {
                var agent = test.Open();
                IBardLocalPath docs = Folder(test, "Docs");
                AddBackup(agent, docs);

                // The first update gives the root a new CredentialsId.
                agent.TaskManagement.UpdateTaskCredentials(agent.SynchronizationDatabase.GetRootNode(docs), new OrdinaryCredentials("a", "1"));
                int id = agent.SynchronizationDatabase.GetRootNode(docs).CredentialsId.Value;
                agent.TaskManagement.UpdateTaskCredentials(agent.SynchronizationDatabase.GetRootNode(docs), new OrdinaryCredentials("b", "password-b"));
                // Replacing the credentials keeps the same id and overwrites the stored values.
                Assert.Equal(id, agent.SynchronizationDatabase.GetRootNode(docs).CredentialsId);
                var stored = (OrdinaryCredentials)new CredentialsStore(agent.ProfileDirectory).TryFindCredentials(id);
                Assert.True(stored.Login == "b" && stored.Password == "password-b");
                // The password must not appear as plain text in the store file.
                Assert.DoesNotContain("password-b", File.ReadAllText(Path.Combine(agent.ProfileDirectory, CredentialsStore.FileName)));
                // null removes the credentials, clearing the id on the root and the entry in the
                // store.
                agent.TaskManagement.UpdateTaskCredentials(agent.SynchronizationDatabase.GetRootNode(docs), null);

                Assert.Null(agent.SynchronizationDatabase.GetRootNode(docs).CredentialsId);
                Assert.Null(new CredentialsStore(agent.ProfileDirectory).TryFindCredentials(id));
            }
        }

        [Fact]
        public void DatabaseBackupTasksAreAddedThroughTheFeatureAndBackedUp()
        {
            using (var test = new TestAgent().Paid())
            {
                var agent = test.Open();
                var counts = Counts(agent);

                // AddDatabases already adds both tasks; the GUI variant below, given an empty
                // DBBackupData, is expected to show the wizard window.
                AddDatabases(test, "Sales", "Stock");
                agent.TaskManagement.AddDatabasesBackupTasksWithGUI(new DBBackupData(), GuiProviderContext.InteractiveGui);

                Assert.True(agent.WaitForIdle(TestAgent.Wait));
                Assert.Equal(new[] { "Sales", "Stock" }, agent.SqlServerBackupFeature.BackupConfiguration.GetAllTasks().Select(t => t.DatabaseName).OrderBy(n => n));
                // Backup files for Stock must exist on the service after idle.
                Assert.NotEmpty(((IBardService.RemoteDatabaseBackupDetails)Remote(test).GetDatabaseBackupDetails("MSSQL1", "Stock")).Files);
                Assert.Contains(agent.Gui.Gui.Calls, c => c.StartsWith("ShowDatabaseBackupWizardWindow"));
                Assert.Equal(0, counts.Last());
            }
        }

        [Fact]
        public void WithoutThePaidPlanDatabaseTasksStopAtTheFirstAndAreShown()
        {
            using (var test = new TestAgent())
            {
                var agent = test.Open();
                var counts = Counts(agent);

                AddDatabases(test, "Sales", "Stock");

                // There is exactly one error message for two databases: the add stops at Sales and
                // never tries Stock.
                Assert.Single(agent.Gui.Gui.Calls, c => c.StartsWith("ShowErrorMessage"));
                Assert.Empty(agent.SqlServerBackupFeature.BackupConfiguration.GetAllTasks());
                Assert.Equal(0, counts.Last());
                Assert.Throws<NotSupportedException>(() => agent.TaskManagement.AddDatabasesBackupTasksWithGUI(new DBBackupData(), GuiProviderContext.InteractiveGui));
            }
        }

        [Fact]
        public void AnInterruptedTaskCreationIsCompletedByTheNextStart()
        {
            using (var test = new TestAgent().Paid())
            {
                var agent = test.Open();
                test.WriteFile("Docs/a.txt", "alpha");
                test.WriteFile("Both/b.txt", "beta");
                IBardLocalPath docs = IBardLocalPath.Wrap(Path.Combine(test.Local, "Docs"));
                IBardLocalPath both = IBardLocalPath.Wrap(Path.Combine(test.Local, "Both"));
                long scheduleId = agent.Schedules.GetDefaultSchedule(ScheduleType.BackupTask).ProfileId;
                // the creation made the remote folders and stopped before the roots
                agent.UserActions.CreateFolder(UserRoot, "Docs", EncryptionType.None, GuiProviderContext.InteractiveGui);
                agent.UserActions.CreateFolder(UserRoot, "Both", EncryptionType.None, GuiProviderContext.InteractiveGui);
                // The subtree locks are held only while the recovery records are registered; they
                // are released before the restart.
                var handles = new SynchronizationDatabaseHandlesManager(agent.SynchronizationDatabase);
                using (var docsHandle = handles.AcquireSubtreeOperationLock(UserRoot.Combine("Docs")))
                using (var bothHandle = handles.AcquireSubtreeOperationLock(UserRoot.Combine("Both")))
                {
                    // BackupToIBardRecoveryInfo should complete as a one-way root, and
                    // SynchronizationToIBardRecoveryInfo as a two-way root, as the assertions
                    // after the restart check.
                    agent.CrashRecoveryManager.Register(new BackupToIBardRecoveryInfo(docsHandle, docs, false, false, scheduleId));
                    agent.CrashRecoveryManager.Register(new SynchronizationToIBardRecoveryInfo(bothHandle, both, false, false, false));
                }

                // Reopening and calling Start runs crash recovery, which finishes both roots and
                // uploads their files.
                agent = test.Open();
                agent.Start();

                Assert.True(agent.WaitForIdle(TestAgent.Wait));
                Assert.False(agent.SynchronizationDatabase.GetRootNode(docs).TwoWaySync);
                Assert.True(agent.SynchronizationDatabase.GetRootNode(both).TwoWaySync);
                Assert.Contains(Remote(test).GetSynchronizedRoots(), r => r.Name == "Docs");
                Assert.True(agent.UserQueries.IsExists(UserRoot.Combine("Docs").Combine("a.txt")));
                Assert.True(agent.UserQueries.IsExists(UserRoot.Combine("Both").Combine("b.txt")));
            }
        }

        [Fact]
        public void AnInterruptedTaskCreationWhoseRemoteTargetIsGoneIsDropped()
        {
            using (var test = new TestAgent().Paid())
            {
                var agent = test.Open();
                IBardLocalPath docs = Folder(test, "Docs");
                AddBackup(agent, docs);
                using (var handle = new SynchronizationDatabaseHandlesManager(agent.SynchronizationDatabase).AcquireSubtreeOperationLock(UserRoot.Combine("Docs")))
                {
                    // A recovery record is registered for a root that already exists, reusing the
                    // default schedule id from Params.
                    agent.CrashRecoveryManager.Register(new BackupToIBardRecoveryInfo(handle, docs, false, false, Params(agent).ScheduleId.Value));
                }
                // The remote Docs id is found by name, then removed on the service directly,
                // bypassing the agent.
                long docsId = Remote(test).GetChildren(5).Single(c => c.Name == "Docs").Id;
                using (var session = new IBardService.RSyncConnector(agent.Server, test.Settings.Login, test.Settings.MachineSid).CreateSingleActionSession())
                {
                    session.PerformAction(new IBardService.ActionsAbstractFactory().CreateRemoveAction(new[] { docsId }));
                }

                agent = test.Open();
                // Both recovery cycles are run synchronously, with no Start call; the root whose
                // remote target is gone must be dropped from the database.
                agent.CrashRecoveryServant.DoImmediateWork(IBardCoreStructure.CrashRecovery.CrashRecoveryCycleType.CrashRecoveryOnApplicationStart);
                agent.CrashRecoveryServant.DoImmediateWork(IBardCoreStructure.CrashRecovery.CrashRecoveryCycleType.AfterCrash);

                Assert.Null(agent.SynchronizationDatabase.GetRootNode(docs));
            }
        }
    }
}
