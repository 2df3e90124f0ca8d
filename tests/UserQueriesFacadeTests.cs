/*
 * Tests the user-queries facade of an agent that each test starts through its own TestAgent and
 * disposes at the end. The areas covered are browsing by handle, synchronization status, file
 * versions, database backups, account data, user messages, named handles, source connections and
 * shutdown. The helpers R and L build remote paths under the user's folder and local paths under
 * the test's local directory. AddTask registers a backup or two-way task and blocks until the
 * agent is idle, so the assertions that follow see finished transfers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CFS.Facades;
using IBardCommon.Paths;
using IBardCore.FileSystem;
using IBardCoreStructure.DataElements;
using IBardCoreStructure.FunctionalSubsystems.CachedFileSystem;
using IBardCommon;
using IBardCoreStructure.FunctionalSubsystems.CredentialsStore;
using IBardCoreStructure.FunctionalSubsystems.DatabaseBackup;
using IBardCoreStructure.FunctionalSubsystems.DatabaseBackup.Data;
using IBardCoreStructure.FunctionalSubsystems.TransferTasksManagement;
using IBardCoreStructure.FunctionalSubsystems.Crypt;
using IBardCoreStructure.HighLevelLogic;
using IBardCoreStructure.HighLevelLogic.GUI;
using IBardCoreStructure.RemoteCommunication;
using IBardCoreStructure.RemoteCommunication.Exceptions;
using IBardCoreStructure.TaskScheduler;
using IBardService;
using Xunit;
using ZaldaVia;
using ZaldaVia.Exceptions;

namespace IBard.Core.Tests
{
    public class UserQueriesFacadeTests
    {
        private const string User = "/user@example.com/";

        private static IBardVisualRemotePath R(string relative)
        {
            return IBardVisualRemotePath.Wrap(User + relative);
        }

        /// <summary>
        /// Path.Combine returns test.Local itself for an empty relative path, so L(test, "") names
        /// the local root.
        /// </summary>
        private static IBardLocalPath L(TestAgent test, string relative)
        {
            return IBardLocalPath.Wrap(Path.Combine(test.Local, relative));
        }

        /// <summary>Adds a backup (or two-way) task of a local folder under the user's folder and waits for its transfers.</summary>
        private static void AddTask(TestAgent test, AgentFacade agent, string folder, bool twoWay = false)
        {
            // The task uses the default backup schedule, taken from its ProfileId.
            long scheduleId = agent.Schedules.GetDefaultSchedule(ScheduleType.BackupTask).ProfileId;
            var parameters = new NewFilesBackupParams(EncryptionType.None, false, false, scheduleId, null, false);
            // The root handle is needed only while the task is added and is disposed right after.
            using (var user = agent.UserQueries.GetUserRootHandle())
            {
                if (twoWay)
                    agent.TaskManagement.AddFilesTwoWaySynchronizationTasks(user, parameters, GuiProviderContext.InteractiveGui, false, L(test, folder));
                else
                    agent.TaskManagement.AddFilesBackupTasks(user, parameters, GuiProviderContext.InteractiveGui, L(test, folder));
            }
            // A false result means the transfers did not finish within TestAgent.Wait. The test
            // fails here instead of letting later assertions race the upload.
            Assert.True(agent.WaitForIdle(TestAgent.Wait));
        }

        /// <summary>
        /// The file is opened by remote path and again by the internal path of that handle, and
        /// both must resolve to the same element.
        /// </summary>
        [Fact]
        public void BrowsesHandlesDescriptorsAndChangeListeners()
        {
            using (var test = new TestAgent().Paid())
            {
                var agent = test.Open();
                test.WriteFile("Docs/a.txt", "alpha");
                AddTask(test, agent, "Docs");
                var queries = agent.UserQueries;
                using (var byPath = queries.ObtainFileSystemHandle(R("Docs/a.txt")))
                using (var byId = queries.ObtainFileSystemHandle(byPath.GetInternalPath()))
                {
                    Assert.Equal(R("Docs/a.txt"), byId.GetRemotePath());
                    // The cast requires the facade to return the ExtendedDescriptor type; any
                    // other type fails the test with an InvalidCastException.
                    var descriptor = (UserQueriesFacade.ExtendedDescriptor)queries.GetElementDescriptor(byId.GetInternalPath());
                    // "alpha" is five bytes, so the stored size must equal the written content
                    // length.
                    Assert.Equal(5L, descriptor.FileSize);
                    Assert.True(descriptor.IsRestorable);
                    Assert.True(descriptor.IsDownloadable);
                    Assert.NotEqual(DateTime.MinValue, descriptor.LastWriteTime);
                }
                var changes = new List<ICacheChangeDescription>();
                // The callback adds to the list under a lock, and the assertions below read the
                // list after the calls return.
                queries.AddChangeListener(c => { lock (changes) changes.AddRange(c); }, ListenerWakeupFrequency.InteractiveResponse);
                agent.UserActions.CreateFolder(new InternalPath(5), "New", EncryptionType.None);
                Assert.True(queries.IsExists(R("New")));
                // Creating the folder must reach the listener as a change whose affected parent is
                // the folder it was created in.
                Assert.Contains(changes, c => c.ParentAffected == new InternalPath(5));
                changes.Clear();
                // A sharing-status notification alone, with no file change, must still produce at
                // least one change description.
                queries.NotifySharingStatusChange(new InternalPath(5));
                Assert.NotEmpty(changes);
            }
        }

        [Fact]
        public void ASecondLoginOpensItsOwnUserFolder()
        {
            // Two agents with different logins, where the second one reuses the first one's server
            // storage.
            using (var test = new TestAgent())
            using (var bob = new TestAgent("bob@example.com"))
            {
                test.Open();
                // Set before bob.Open so the second agent connects to the server directory the
                // first agent already created.
                bob.Settings.ServerDirectory = test.Settings.ServerDirectory;
                var agent = bob.Open();
                using (var home = agent.UserQueries.GetUserRootHandle())
                    Assert.Equal("/bob@example.com", home.GetRemotePath().FullPath);
                agent.UserActions.CreateFolder(new InternalPath(5), "New", EncryptionType.None);
                Assert.True(agent.UserQueries.IsExists(IBardVisualRemotePath.Wrap("/bob@example.com/New")));
            }
        }

        [Fact]
        public void SynchronizationStatusesOfBackupAndTwoWayRoots()
        {
            using (var test = new TestAgent().Paid())
            {
                var agent = test.Open();
                test.WriteFile("Docs/a.txt", "alpha");
                test.WriteFile("Docs/Sub/b.txt", "beta");
                test.WriteFile("Two/c.txt", "gamma");
                AddTask(test, agent, "Docs");
                AddTask(test, agent, "Two", true);
                var q = agent.UserQueries;

                // The same file counts as synchronized whether it is asked about by local path or
                // by remote path.
                Assert.True(q.IsSynchronized(L(test, "Docs/a.txt")));
                Assert.True(q.IsSynchronized(R("Docs/a.txt")));
                Assert.True(q.IsSynchronizedByMe(R("Docs/a.txt")));
                // No task covers a path that does not exist, so it is not synchronized by this
                // user.
                Assert.False(q.IsSynchronizedByMe(R("Nowhere")));
                Assert.True(q.HasSynchronizedChildren(R("Docs")));
                Assert.True(q.IsSynchronizationRoot(R("Docs")));
                // A folder inside a task root is covered by the task but is not a root itself.
                Assert.False(q.IsSynchronizationRoot(R("Docs/Sub")));
                Assert.False(q.IsTwoWaySynchronizationRoot(R("Docs")));
                Assert.True(q.GetRemoteSynchronizationStatus(R("Docs/a.txt")));
                // GetTwoWayStatus tells three cases apart: outside any two-way task, the two-way
                // root itself, and an item below that root.
                Assert.Equal(TwoWayStatus.NotTwoWay, q.GetTwoWayStatus(L(test, "Docs/a.txt")));
                Assert.Equal(TwoWayStatus.IsRoot, q.GetTwoWayStatus(L(test, "Two")));
                Assert.Equal(TwoWayStatus.Descendant, q.GetTwoWayStatus(L(test, "Two/c.txt")));
                Assert.Equal(L(test, "Docs/a.txt"), q.GetLocalPath(R("Docs/a.txt")));
                // GetLocalPath returns a local path object, and GetSynchronizedElementLocalPath
                // returns the same location as a string.
                Assert.Equal(L(test, "Docs/a.txt").FullPath, q.GetSynchronizedElementLocalPath(R("Docs/a.txt")));
                Assert.NotNull(q.GetSynchronizedElement(R("Docs/a.txt")));
                Assert.Null(q.GetSynchronizedElement(R("Nowhere")));
                using (var docs = q.ObtainFileSystemHandle(R("Docs")))
                using (var sub = q.ObtainFileSystemHandle(R("Docs/Sub/b.txt")))
                {
                    Assert.Equal(FileSynchronizationStatus.Synchronized, q.GetItemRemoteStatus(sub.GetInternalPath()).SynchronizationStatus);
                    // The synchronization root found for b.txt is Docs, two levels up, not its
                    // direct parent Sub. DatabaseId.Value requires the element to have been stored
                    // by the finished task.
                    Assert.Equal(docs.GetElement().DatabaseId, q.GetSynchronizationParentRootNode(sub.GetElement().DatabaseId.Value));
                }
                Assert.False(((ExtendedFileStatus)q.GetItemLocalStatus(L(test, "Docs/a.txt"))).Modified);
                // The file gets new content and a write time one hour ahead, so the write time
                // differs from the recorded one.
                File.WriteAllText(Path.Combine(test.Local, "Docs/a.txt"), "changed");
                File.SetLastWriteTimeUtc(Path.Combine(test.Local, "Docs/a.txt"), DateTime.UtcNow.AddHours(1));
                Assert.True(((ExtendedFileStatus)q.GetItemLocalStatus(L(test, "Docs/a.txt"))).Modified);
                // The change in a.txt must also make its parent folder Docs report Modified.
                Assert.True(((ExtendedFileStatus)q.GetItemLocalStatus(L(test, "Docs"))).Modified);

                // Removing Sub from synchronization makes it ignored, so files below it have an
                // ignored parent while a sibling outside it does not.
                agent.SynchronizationDatabase.RemoveFromSynchronization(R("Docs/Sub"));
                Assert.True(q.HasIgnoredParent(L(test, "Docs/Sub/b.txt")));
                Assert.False(q.HasIgnoredParent(L(test, "Docs/a.txt")));
                // The lookup for the ignored folder Sub is expected to return the task root Docs.
                Assert.Equal(L(test, "Docs"), q.FindRootOfIgnored(L(test, "Docs/Sub")).LocalPath);
            }
        }

        [Fact]
        public void APathNoTaskHoldsIsNotSynchronized()
        {
            using (var test = new TestAgent())
            {
                var q = test.Open().UserQueries;
                // Without any task, even the local root is not synchronized, and the remote status
                // is NotSynchronized.
                Assert.False(q.IsSynchronized(L(test, "")));
                Assert.Equal(FileSynchronizationStatus.NotSynchronized, q.GetItemRemoteStatus(new InternalPath(5)).SynchronizationStatus);
            }
        }

        [Fact]
        public void FileVersionsAndAMissingPath()
        {
            using (var test = new TestAgent().Paid())
            {
                var agent = test.Open();
                string file = test.WriteFile("Docs/a.txt", "one");
                AddTask(test, agent, "Docs");
                using (var docs = agent.UserQueries.ObtainFileSystemHandle(R("Docs")))
                    agent.UserActions.TurnOnVersionControl(docs.GetInternalPath(), GuiProviderContext.InteractiveGui);
                File.WriteAllText(file, "two");
                // The write time is pushed forward so SynchronizeNow treats the file as changed
                // and uploads the new content.
                File.SetLastWriteTimeUtc(file, DateTime.UtcNow.AddHours(1));
                agent.UserActions.SynchronizeNow(L(test, "Docs"), GuiProviderContext.InteractiveGui);
                Assert.True(agent.WaitForIdle(TestAgent.Wait));
                var versions = agent.UserQueries.GetFileVersions(R("Docs/a.txt"), GuiProviderContext.InteractiveGui);
                Assert.NotEmpty(versions);
                using (var handle = agent.UserQueries.ObtainFileSystemHandle(R("Docs/a.txt")))
                    Assert.Equal(versions.Count, agent.UserQueries.GetFileVersions(handle.GetInternalPath()).Count);

                // A missing path makes GetFileVersions return null. It does not throw and instead
                // reports through the GUI, which records each call as a string starting with the
                // method name.
                Assert.Null(agent.UserQueries.GetFileVersions(R("none.txt"), GuiProviderContext.InteractiveGui));
                Assert.Contains(agent.Gui.Gui.Calls, c => c.StartsWith("ShowErrorMessage"));
            }
        }

        [Fact]
        public void DatabaseBackupQueriesOnABackupMadeByTheFeature()
        {
            using (var test = new TestAgent().Paid())
            {
                var agent = test.Open();
                // The database file is laid out under SqlServerDirectory as instance folder, then
                // database folder, then file, so the backup task for instance MSSQL1 can find
                // database Sales.
                string folder = Path.Combine(test.Settings.SqlServerDirectory, "MSSQL1", "Sales");
                Directory.CreateDirectory(folder);
                File.WriteAllText(Path.Combine(folder, "Sales.mdf"), "rows");
                var parameters = new NewDBBackupParams("MSSQL1", AuthenticationType.WindowsAuthentication, null, null, 0, false);
                agent.TaskManagement.AddDatabasesBackupTasks(new List<string> { "Sales" }, parameters, GuiProviderContext.InteractiveGui);
                Assert.True(agent.WaitForIdle(TestAgent.Wait));

                var q = agent.UserQueries;
                // The backup id looked up by instance and database name must match the id in the
                // details fetched by that id.
                long? backupId = q.GetDatabaseBackupId("MSSQL1", "Sales");
                var details = (RemoteDatabaseBackupDetails)q.GetDatabaseBackupDetails("MSSQL1", "Sales");
                Assert.Equal(backupId, ((RemoteDatabaseBackupDetails)q.GetDatabaseBackupDetails(backupId.Value)).BackupId);
                // Single requires the backup to hold exactly one file, the one .mdf written above.
                long fileId = details.Files.Single().FileId;
                Assert.True(q.IsDatabaseFile(fileId));
                Assert.Equal("Sales", ((RemoteDatabaseFileData)q.GetDatabaseBackupFile(fileId)).DatabaseName);
                // GetAllDBBackupDetails must list exactly one backup, the one just made.
                Assert.Equal("Sales", ((RemoteDBBackupDetail)q.GetAllDBBackupDetails().Single()).DatabaseName);
            }
        }

        [Fact]
        public void AccountGroupsSubusersAndPlan()
        {
            using (var test = new TestAgent())
            {
                var agent = test.Open();
                var q = agent.UserQueries;
                // A fresh account that was never made Paid has no versioning, is Individual and is
                // reported as unpaid.
                Assert.False(q.IsVersioningAvailable);
                Assert.Equal(UserType.Individual, q.LoggedUserType);
                Assert.Equal("user@example.com", ((Account)q.GetAccountInfo()).Login);
                Assert.False(((Account)q.AccountDetails.Value).IsPaid);
                agent.Server.AddSubuser("user@example.com", "sub@example.com");
                agent.Server.AddAccountGroup("user@example.com", "Team");
                // The three refresh calls come after the server-side changes, so the facade
                // re-reads the account, groups and subusers before the assertions.
                q.RefreshAccountInfo();
                q.RefreshAccountGroups();
                q.RefreshAccountSubusers();
                // Once the account has a subuser, it is reported as Partner instead of Individual.
                Assert.Equal(UserType.Partner, ((Account)q.GetAccountInfo()).UserType);
                Assert.Equal(new[] { "Team" }, q.GetAccountGroups());
                Assert.Equal(new[] { "sub@example.com" }, q.GetAccountSubusers());
                // InvokeWithExceptionThrow wraps a ConnectionLostException from the delegate in an
                // OperationFailedException and keeps the original as InnerException.
                var lost = Assert.Throws<OperationFailedException>(() => q.InvokeWithExceptionThrow(() => { throw new ConnectionLostException(); }));
                Assert.IsType<ConnectionLostException>(lost.InnerException);
            }
        }

        [Fact]
        public void AnAccountWithSubusersIsAPartnerAndASubuserIsNoAdmin()
        {
            using (var test = new TestAgent())
            using (var sub = new TestAgent("sub@example.com"))
            {
                // The subuser is added through the owner's agent, which then reports the owner as
                // Partner.
                test.Open().Server.AddSubuser("user@example.com", "sub@example.com");
                Assert.Equal(UserType.Partner, test.Open().UserQueries.LoggedUserType);
                sub.Settings.ServerDirectory = test.Settings.ServerDirectory;
                // The subuser logs into the same server directory, and it is reported as Corporate
                // and not as admin.
                var q = sub.Open().UserQueries;
                Assert.Equal(UserType.Corporate, q.LoggedUserType);
                Assert.False(((Account)q.GetAccountInfo()).IsAdmin);
            }
        }

        [Fact]
        public void SearchSpecialFoldersAndPermissions()
        {
            using (var test = new TestAgent().Paid())
            {
                var agent = test.Open();
                test.WriteFile("Docs/report.txt", "r");
                test.WriteFile("Docs/other.txt", "o");
                AddTask(test, agent, "Docs");
                var q = agent.UserQueries;
                // A search under Docs for "report" must return only report.txt and not other.txt.
                Assert.Equal(new[] { R("Docs/report.txt") }, q.FindFilesIncluding(new[] { R("Docs") }, "report"));
                // The SyncRoot special folder, requested with a null second argument, must resolve
                // to a path that exists.
                var twoWay = q.GetSpecialFolder(SpecialFileType.SyncRoot, null);
                Assert.True(q.IsExists(twoWay));
                using (var handle = q.ObtainFileSystemHandle(R("Docs/report.txt")))
                {
                    // The database id of the handle's element maps back to the same remote path.
                    Assert.Equal(R("Docs/report.txt"), q.GetFileRemotePath(handle.GetElement().DatabaseId.Value));
                    Assert.NotNull(q.GetFilePermissions(handle));
                }
                using (var root = q.GetRootHandle())
                    Assert.Throws<ArgumentException>(() => q.GetFilePermissions(root));
            }
        }

        [Fact]
        public void UserMessagesAreFetchedAndShown()
        {
            using (var test = new TestAgent())
            {
                var agent = test.Open();
                agent.Server.PostUserMessage("user@example.com", "first");
                agent.Server.PostUserMessage("user@example.com", "second");
                // Two posted messages leave at least one pending before the servant runs.
                Assert.True(agent.UserQueries.GetNextUserMessage().HasMessage);
                // Serve shows the messages window, and after that no message is left to fetch.
                agent.UserMessagesServant.Serve();
                Assert.Contains(agent.Gui.Gui.Calls, c => c.StartsWith("ShowUserMessagesWindow"));
                Assert.False(agent.UserQueries.GetNextUserMessage().HasMessage);
            }
        }

        [Fact]
        public void NamedHandlesAreReleasedAfterTheQuietPeriod()
        {
            using (var test = new TestAgent())
            {
                var q = test.Open().UserQueries;
                // The handle is tied to reference 7. Both listing processes below are created
                // under that same reference before it is closed.
                var reference = new FileSystemHandleReference(7, false);
                var handle = q.ObtainNamedHandle(reference, new InternalPath(5));
                Assert.NotNull(q.CreateListingProcess(reference, ShellListingProcessType.ImportantlyCounted));
                Assert.NotNull(q.CreateListingProcess(reference, ShellListingProcessType.Ignored));
                // Listing processes are terminated before the named handle is closed.
                q.TerminateListingProcesses(reference);
                q.CloseNamedHandle(reference);
                // The handle is released only after a quiet period following CloseNamedHandle, so
                // the test polls every 200 ms for up to 15 seconds.
                DateTime until = DateTime.Now.AddSeconds(15);
                while (DateTime.Now < until && !Released(handle))
                    System.Threading.Thread.Sleep(200);
                Assert.True(Released(handle));
                // After release, the same reference and path yield a new handle object and not the
                // disposed one.
                Assert.NotSame(handle, q.ObtainNamedHandle(reference, new InternalPath(5)));
            }
        }

        /// <summary>
        /// Release is detected when GetElement throws ObjectDisposedException. Any other exception
        /// propagates and fails the test.
        /// </summary>
        private static bool Released(IFileSystemHandle handle)
        {
            try { handle.GetElement(); return false; }
            catch (ObjectDisposedException) { return true; }
        }

        [Fact]
        public void SourceConnectionsWithAndWithoutCredentials()
        {
            using (var test = new TestAgent())
            {
                var q = test.Open().UserQueries;
                test.WriteFile("a.txt", "a");
                // A connection over the local root without credentials must see the file written
                // above.
                using (var plain = q.CreateConnection(L(test, "")))
                    Assert.True(plain.Exists(L(test, "a.txt")));
                // With credentials the connection lists the local root, and Single requires a.txt
                // to be its only file.
                using (var share = q.CreateConnection(L(test, ""), new OrdinaryCredentials("me", "secret")))
                    Assert.Single(share.GetFiles(L(test, "")));
            }
        }

        [Fact]
        public void TerminateAndShutdownStopBrowsingAndTheDatabase()
        {
            using (var test = new TestAgent())
            {
                var agent = test.Open();
                var q = agent.UserQueries;
                var changes = new List<ICacheChangeDescription>();
                // The method group adds to the list with no lock. After Terminate, nothing is
                // expected to call it.
                q.AddChangeListener(changes.AddRange, ListenerWakeupFrequency.InteractiveResponse);
                q.Terminate();
                // After Terminate, a sharing notification must no longer reach change listeners.
                q.NotifySharingStatusChange(new InternalPath(5));
                Assert.Empty(changes);
                q.Shutdown();
                // Shutdown disposes the synchronization database, so any later use of it throws
                // ObjectDisposedException.
                Assert.Throws<ObjectDisposedException>(() => agent.SynchronizationDatabase.RemoveFromSynchronization(R("Docs")));
            }
        }
    }
}
