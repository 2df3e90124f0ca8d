/*
 * Exercises the user-actions facade of an opened agent: sharing with accounts and by outside link,
 * error reporting for missing elements, backup synchronization triggers, chunked reads of a stored
 * file, running a file locally, profile, avatar, logo and remote settings, notification settings,
 * web links and file permissions. Each test builds a TestAgent in a using block, opens it to get
 * the AgentFacade, and checks results either through the facade's own getters or through the
 * strings recorded in agent.Gui.Gui.Calls. Files reach the service through Upload, which writes
 * bytes straight into the account root and then resolves them to an InternalPath. Remote paths
 * come from R, under the account's root folder.
 */
using System;
using System.IO;
using System.Linq;
using IBardCommon.Paths;
using IBardCoreStructure.DataElements;
using IBardCoreStructure.FunctionalSubsystems.CachedFileSystem;
using IBardCoreStructure.FunctionalSubsystems.Crypt;
using IBardCoreStructure.FunctionalSubsystems.Reporting;
using IBardCoreStructure.FunctionalSubsystems.TransferTasksManagement;
using IBardCoreStructure.HighLevelLogic.GUI;
using IBardCoreStructure.RemoteCommunication;
using IBardCoreStructure.TaskScheduler;
using IBardService;
using Xunit;
using ZaldaVia;

namespace IBard.Core.Tests
{
    public class UserActionsFacadeServiceTests
    {
        /// <summary>
        /// Remote root folder of the opened account, with its leading slash; R appends to it
        /// without a separator, so every argument to R starts with a slash or is empty.
        /// </summary>
        private const string User = "/user@example.com";
        private static readonly GuiProviderContext Gui = GuiProviderContext.InteractiveGui;

        /// <summary>
        /// R("") is the account root itself and R("/a.txt") a file directly in it; the result is
        /// the visual path form that the GUI-facing overloads take.
        /// </summary>
        private static IBardVisualRemotePath R(string path)
        {
            return IBardVisualRemotePath.Wrap(User + path);
        }

        /// <summary>Stores a file in the user folder on the service.</summary>
        private static InternalPath Upload(TestAgent test, string name, string text)
        {
            // The upload goes through an RSyncConnector built from the agent's server, login and
            // machine SID, next to the facade rather than through it, so the tests start from a
            // file the service already holds.
            var agent = test.Agent;
            // Database id of the account root, which names the target folder of the upload.
            long userFolder = agent.UserQueries.GetUserRootHandle().GetElement().DatabaseId.Value;
            // Content is sent as unencrypted UTF-8 bytes stamped with the current UTC time; with
            // "alphabet" the stored file is 8 bytes long, which ChunkTransfer's offsets rely on.
            new RSyncConnector(agent.Server, test.Settings.Login, test.Settings.MachineSid)
                .UploadFileContent(userFolder, name, new MemoryStream(System.Text.Encoding.UTF8.GetBytes(text)), EncryptionType.None, DateTime.UtcNow);
            // The handle is looked up by the visual path of the new file and disposed as soon as
            // its internal path has been read.
            using (IFileSystemHandle handle = agent.UserQueries.ObtainFileSystemHandle(R("/" + name)))
            {
                return handle.GetInternalPath();
            }
        }

        /// <summary>
        /// Matches by prefix, so a call is found whatever arguments follow the given text;
        /// "ShowNewQuickDownloadGui" matches that call with any argument list.
        /// </summary>
        private static bool Called(AgentFacade agent, string call)
        {
            return agent.Gui.Gui.Calls.Any(c => c.StartsWith(call));
        }

        [Fact]
        public void SharingInsideAndOutside()
        {
            using (var test = new TestAgent())
            {
                var agent = test.Open();
                // Registers the two other accounts on the server so that shares can name them.
                agent.Server.LogOn("bob@example.com", "S-1-5-21-2");
                agent.Server.LogOn("eve@example.com", "S-1-5-21-3");
                InternalPath file = Upload(test, "a.txt", "alpha");
                var actions = agent.UserActions;
                // Database id of the file, needed by the ShareFile overload that takes an internal
                // path and an id.
                long id = agent.UserQueries.ObtainFileSystemHandle(file).GetElement().DatabaseId.Value;

                // Path overload: the third and fourth arguments are asserted below as read and
                // write, so the first account gets read only.
                actions.ShareFile(R("/a.txt"), "bob@example.com", true, false, Gui);
                // Id overload with write on, so the second account's WritePrivilege reads True.
                actions.ShareFile(file, id, "eve@example.com", true, true);
                // Each share is joined as login and write flag and sorted, so the check does not
                // depend on the order the service returns them in.
                Assert.Equal(new[] { "bob@example.com:False", "eve@example.com:True" },
                    actions.GetSharingInsideUsers(R("/a.txt")).Select(p => p.UserLogin + ":" + p.WritePrivilege).OrderBy(s => s));
                // With only a path and a GUI context, ShareFile shares nothing itself and opens
                // the sharing dialog for the file, seen in the recorded call.
                actions.ShareFile(file, Gui);
                Assert.True(Called(agent, "ShowItemSharingGui(a.txt)"));

                // The session acts on the file's current shares: removing one account leaves the
                // other, and removing all then sharing again leaves exactly one entry, the new one
                // with write.
                var session = actions.GetSharingInfo(R("/a.txt"), Gui);
                session.UnshareFileWithUser("bob@example.com");
                Assert.Equal("eve@example.com", session.GetSharingInfo().Single().UserLogin);
                session.UnshareFileWithAllUsers();
                session.ShareWithUser("bob@example.com", true, true);
                Assert.True(session.GetSharingInfo().Single().WritePrivilege);

                // Sharing outside returns a link object; renaming it and calling
                // EditSharingOutside is read back by GetSharingOutside, and deleting by its Id
                // makes that getter return null.
                var outside = (SharingOutside)actions.ShareFileOutside(R("/a.txt"));
                Assert.NotNull(outside.Link);
                outside.Name = "renamed";
                actions.EditSharingOutside(outside);
                Assert.Equal("renamed", ((SharingOutside)actions.GetSharingOutside(R("/a.txt"))).Name);
                actions.DeleteFileSharing(outside.Id);
                Assert.Null(actions.GetSharingOutside(R("/a.txt")));
            }
        }

        [Fact]
        public void WhatIsSharedWithAnAccountShowsInItsRootListing()
        {
            // A second agent for another account, pointed at the same server directory before it
            // is opened, so both agents talk to one service.
            using (var test = new TestAgent())
            using (var bob = new TestAgent("bob@example.com"))
            {
                var actions = test.Open().UserActions;
                // Has to be set before bob.Open, which uses the settings.
                bob.Settings.ServerDirectory = test.Settings.ServerDirectory;
                bob.Open();
                // Three folders are made but only two are shared, so the third must not appear in
                // the other account's listing.
                foreach (string name in new[] { "Docs", "Drop", "Private" })
                    actions.CreateFolder(R(""), name, EncryptionType.None, Gui);
                actions.ShareFile(R("/Docs"), "bob@example.com", true, false, Gui);
                actions.ShareFile(R("/Drop"), "bob@example.com", true, true, Gui);
                // The other account's root listing shows exactly the two shared folders, in the
                // order asserted, each with write access matching the flag it was shared with.
                using (var shared = bob.Agent.UserQueries.ObtainFileSystemHandle(R("")))
                    Assert.Equal(new[] { "Docs:False", "Drop:True" }, shared.GetContents().Subdirectories.Select(d => d.Name + ":" + d.HasWritePrivilege));
            }
        }

        /// <summary>
        /// Neither call throws for a path that does not exist: each reports through
        /// ShowErrorMessage, so exactly two such calls are recorded, and GetSharingInfo returns
        /// null.
        /// </summary>
        [Fact]
        public void SharingAMissingElementShowsAnError()
        {
            using (var test = new TestAgent())
            {
                var agent = test.Open();
                agent.UserActions.ShareFile(R("/missing.txt"), "bob@example.com", true, false, Gui);
                Assert.Null(agent.UserActions.GetSharingInfo(R("/missing.txt"), Gui));
                Assert.Equal(2, agent.Gui.Gui.Calls.Count(c => c.StartsWith("ShowErrorMessage")));
            }
        }

        [Fact]
        public void SynchronizeNowCheckNowAndEnableBackup()
        {
            // Paid is used here because the test adds a files backup task.
            using (var test = new TestAgent().Paid())
            {
                var agent = test.Open();
                test.WriteFile("Docs/a.txt", "alpha");
                var docs = IBardLocalPath.Wrap(Path.Combine(test.Local, "Docs"));
                // The default backup-task schedule supplies the profile id for the new task.
                long scheduleId = agent.Schedules.GetDefaultSchedule(ScheduleType.BackupTask).ProfileId;
                agent.TaskManagement.AddFilesBackupTasks(agent.UserQueries.GetUserRootHandle(),
                    new NewFilesBackupParams(EncryptionType.None, false, false, scheduleId, null, false), Gui, docs);
                // The task synchronizes Docs in the background, so the test waits for idle before
                // changing anything.
                Assert.True(agent.WaitForIdle(TestAgent.Wait));

                test.WriteFile("Docs/b.txt", "beta");
                // SynchronizeNow starts work for the folder and returns, which is why the wait
                // follows before b.txt is checked.
                agent.UserActions.SynchronizeNow(docs, Gui);
                Assert.True(agent.WaitForIdle(TestAgent.Wait));
                Assert.True(agent.UserQueries.IsExists(R("/Docs/b.txt")));

                test.WriteFile("Docs/c.txt", "gamma");
                // Unlike SynchronizeNow, no wait follows: c.txt is expected on the service as soon
                // as CheckSynchronizationNow returns.
                agent.UserActions.CheckSynchronizationNow(docs);
                Assert.True(agent.UserQueries.IsExists(R("/Docs/c.txt")));

                var a = IBardLocalPath.Wrap(Path.Combine(docs.FullPath, "a.txt"));
                // Disabling backup of the remote file marks its local counterpart as ignored in
                // the synchronization database; EnableBackup on the local path clears that mark.
                agent.TaskManagement.DisableBackup(R("/Docs/a.txt"), Gui);
                Assert.True(agent.SynchronizationDatabase.IsIgnored(a));
                agent.UserActions.EnableBackup(a);
                Assert.False(agent.SynchronizationDatabase.IsIgnored(a));

                // Logs are asked for by the database id of the backup root folder.
                long rootId = agent.UserQueries.ObtainFileSystemHandle(R("/Docs")).GetElement().DatabaseId.Value;
                // The file backup log of the root mentions c.txt uploaded above, while no database
                // backup ran, so its log list is empty.
                Assert.Contains(agent.UserActions.GetFileBackupsLogs(rootId), l => ((BackupLog)l).Text.Contains("c.txt"));
                Assert.Empty(agent.UserActions.GetDatabaseBackupLogs(rootId));
            }
        }

        [Fact]
        public void ChunkTransfer()
        {
            using (var test = new TestAgent())
            {
                var agent = test.Open();
                InternalPath file = Upload(test, "a.txt", "alphabet");
                // The number 7 names the transfer; every GetFileChunk and ChunkTransferEnded call
                // for it passes the same number.
                agent.UserActions.InitChunkTransfer(7, file, Gui);
                // Chunks are read by offset and length over the 8 stored bytes: offset 0 gives
                // "alph", offset 4 gives "abet", and offset 8, the end of the file, gives null.
                Assert.Equal("alph", System.Text.Encoding.UTF8.GetString(agent.UserActions.GetFileChunk(7, file, 0, 4, Gui)));
                Assert.Equal("abet", System.Text.Encoding.UTF8.GetString(agent.UserActions.GetFileChunk(7, file, 4, 4, Gui)));
                Assert.Null(agent.UserActions.GetFileChunk(7, file, 8, 4, Gui));
                agent.UserActions.ChunkTransferEnded(7, true, Gui);
                // After the transfer has ended its number is unknown, so reading again throws
                // ArgumentException.
                Assert.Throws<ArgumentException>(() => agent.UserActions.GetFileChunk(7, file, 0, 4, Gui));
            }
        }

        [Fact]
        public void ChunkTransferRefusesAFolderAndAReusedId()
        {
            using (var test = new TestAgent())
            {
                var agent = test.Open();
                InternalPath file = Upload(test, "a.txt", "alpha");
                // Wrapping the bare root string is the same path as R("").
                agent.UserActions.CreateFolder(IBardVisualRemotePath.Wrap(User), "F", EncryptionType.None, Gui);
                InternalPath folder = agent.UserQueries.ObtainFileSystemHandle(R("/F")).GetInternalPath();
                // Assert.Throws in xUnit requires the exact type, so both refusals throw plain
                // Exception: one for a folder, one for a number that names a transfer still open.
                Assert.Throws<Exception>(() => agent.UserActions.InitChunkTransfer(1, folder, Gui));
                agent.UserActions.InitChunkTransfer(2, file, Gui);
                Assert.Throws<Exception>(() => agent.UserActions.InitChunkTransfer(2, file, Gui));
                // Each refusal also shows a message, giving exactly two ShowMessage calls.
                Assert.Equal(2, agent.Gui.Gui.Calls.Count(c => c.StartsWith("ShowMessage")));
            }
        }

        [Fact]
        public void ExecuteFileLocally()
        {
            using (var test = new TestAgent())
            {
                var agent = test.Open();
                InternalPath file = Upload(test, "a.txt", "alpha");
                // Running the file locally downloads it in the background; the copy lands
                // somewhere below the profile's Execution folder, hence the recursive search,
                // which must find exactly one a.txt.
                agent.UserActions.ExecuteFileLocally(file, Gui);
                Assert.True(agent.WaitForIdle(TestAgent.Wait));
                string local = Directory.GetFiles(Path.Combine(agent.ProfileDirectory, "Execution"), "a.txt", SearchOption.AllDirectories).Single();
                Assert.Equal("alpha", File.ReadAllText(local));
                // The recorded call carries the local copy's full path and the Completed state.
                Assert.True(Called(agent, "TaskEnded(" + local + ", Completed)"));
                Assert.True(Called(agent, "ShowNewQuickDownloadGui"));
            }
        }

        [Fact]
        public void ProfileAndSettings()
        {
            using (var test = new TestAgent())
            {
                var agent = test.Open();
                var actions = agent.UserActions;
                // Right after opening, the profile has an email but a null Login, and there is no
                // partner profile.
                Assert.Null(actions.GetUserProfile().Login);
                Assert.Equal("user@example.com", actions.GetUserProfile().Email);
                Assert.Null(actions.GetPartnerProfile());
                // A subuser added on the server shows in the partner profile only after
                // RefreshUserProfile.
                agent.Server.AddSubuser("user@example.com", "sub@example.com");
                actions.RefreshUserProfile();
                Assert.Equal(1, ((PartnerProfile)actions.GetPartnerProfile()).SubusersCount);
                Assert.Equal("user@example.com", ((CSMProfile)actions.GetCSMUserProfile()).Email);

                actions.SetUserAvatar(new byte[] { 1, 2 });
                // Avatar reads take a size; passing the LastModified of the copy already held
                // returns null, so the same call with that stamp reports nothing new.
                IAvatar avatar = actions.GetUserAvatar(32);
                Assert.Equal(new byte[] { 1, 2 }, ((Avatar)avatar).Bytes);
                Assert.Null(actions.GetUserAvatar(32, ((Avatar)avatar).LastModified));
                // GetAvatar looks the same avatar up by the hash from SsoUserHash and follows the
                // same LastModified rule.
                string hash = RemoteDataProvider.SsoUserHash("user@example.com");
                Assert.NotNull(actions.GetAvatar(hash, 32));
                Assert.Null(actions.GetAvatar(hash, 32, ((Avatar)avatar).LastModified));
                actions.DeleteUserAvatar();
                Assert.Null(actions.GetUserAvatar(32));

                actions.SetLogo("logo.png", new byte[] { 3 });
                Assert.Equal(new byte[] { 3 }, actions.GetLogo());
                // DeletLogo is called as it is spelled; afterwards GetLogo returns null.
                actions.DeletLogo();
                Assert.Null(actions.GetLogo());

                actions.SetAllowRemoteLogout(true);
                // Computer names are stored per machine SID and read back from the ComputerNames
                // map under the same key.
                actions.SetComputerName("S-1-5-21-1", "Desk");
                var settings = (RemoteUserSettings)actions.GetRemoteUserSettings();
                Assert.True(settings.AllowRemoteLogout);
                Assert.Equal("Desk", settings.ComputerNames["S-1-5-21-1"]);
                Assert.Equal("user@example.com", actions.GetLogOnReturnInformation().Login);
            }
        }

        [Fact]
        public void NotificationsAndLogs()
        {
            using (var test = new TestAgent())
            {
                var actions = test.Open().UserActions;
                // Notification settings are kept per id (5 here): the list is empty at first, each
                // update returns true, and each kind is read back from its own list.
                Assert.Empty(actions.GetFileBackupNotifications(5));
                Assert.True(actions.UpdateFileBackupNotifications(5, new[] { new BackupNotificationsSetting("failure", true, "a@example.com") }));
                Assert.True(actions.UpdateDatabaseBackupNotifications(5, new[] { new BackupNotificationsSetting("success", false, "b@example.com") }));
                Assert.Equal("failure", ((BackupNotificationsSetting)actions.GetFileBackupNotifications(5).Single()).Kind);
                Assert.Equal("success", ((BackupNotificationsSetting)actions.GetDatabaseBackupNotifications(5).Single()).Kind);
                Assert.True(actions.UpdateDailyNotifications(new DailyNotificationsSetting(true, 8, "c@example.com")));
                Assert.Equal(8, ((DailyNotificationsSetting)actions.GetDailyNotifications()).Hour);
            }
        }

        [Fact]
        public void SuggestionsReportsInvitationsAndWebLinks()
        {
            using (var test = new TestAgent())
            {
                var agent = test.Open();
                var actions = agent.UserActions;
                actions.AddSuggestions("more colours");
                actions.AddReport("it broke", new LogCollection(), "1.0", "en");
                actions.SendInvitation("friend@example.com", 1);

                // A null first argument and empty UrlParameters still give a URL that begins with
                // the language's AutoLoginURL.
                string url = actions.GetAutoLoginUrl(null, new UrlParameters(), Gui);
                Assert.StartsWith(actions.GetURLsByLang().AutoLoginURL, url);
                actions.OpenWWW(Gui);
                actions.OpenWWW(Gui, null);
                actions.OpenWWW(Gui, null, new UrlParameters());
                // Exactly three browser openings carry that same URL, one from each OpenWWW
                // overload called with no or empty arguments.
                Assert.Equal(3, agent.Gui.Gui.Calls.Count(c => c == "OpenBrowser(" + url + ")"));
                // RedirectToWWWW opens the given address unchanged.
                actions.RedirectToWWWW(Gui, "http://example.com/help");
                Assert.True(Called(agent, "OpenBrowser(http://example.com/help)"));
            }
        }

        /// <summary>
        /// Settable IFilePermissions passed to SetFilePrivileges; members left unset keep their
        /// defaults, null or false.
        /// </summary>
        private sealed class Permissions : IFilePermissions
        {
            public string Owner { get; set; }
            public bool IsOwner { get; set; }
            public string GroupName { get; set; }
            public bool GroupRead { get; set; }
            public bool GroupWrite { get; set; }
            public bool OthersRead { get; set; }
            public bool OthersWrite { get; set; }
        }

        [Fact]
        public void PermissionsAndPropertyDialogs()
        {
            using (var test = new TestAgent())
            {
                var agent = test.Open();
                agent.Server.LogOn("bob@example.com", "S-1-5-21-2");
                InternalPath file = Upload(test, "a.txt", "alpha");
                var actions = agent.UserActions;
                // A provider for the same account reads stored permissions straight from the
                // server, so the checks do not go through the facade.
                var provider = new RemoteDataProvider(agent.Server, "user@example.com", "S-1-5-21-1");
                using (IFileSystemHandle handle = agent.UserQueries.ObtainFileSystemHandle(file))
                {
                    long id = handle.GetElement().DatabaseId.Value;
                    // Only group read and others read are set; the assertion checks group write
                    // stays false after storing.
                    actions.SetFilePrivileges(handle, new Permissions { GroupName = "team", GroupRead = true, OthersRead = true });
                    IFilePermissions stored = provider.GetFilePermissions(id);
                    Assert.True(stored.GroupName == "team" && stored.GroupRead && !stored.GroupWrite && stored.OthersRead);
                    actions.ChangeFileOwner(handle, "bob@example.com");
                    Assert.Equal("bob@example.com", provider.GetFilePermissions(id).Owner);
                }
                // Both dialogs get the file's visual path; the properties form also receives the
                // name and 0, as the recorded call shows.
                actions.ShowFileProperties(file, Gui);
                actions.ShowPermissions(file, Gui);
                Assert.True(Called(agent, "ShowFilePropertiesForm(" + User + "/a.txt, a.txt, 0)"));
                Assert.True(Called(agent, "ShowPermissionsForm(" + User + "/a.txt)"));

                // Ownership of the global root, unlike the account root, is refused with
                // ArgumentException.
                Assert.Throws<ArgumentException>(() => actions.ChangeFileOwner(agent.UserQueries.GetRootHandle(), "bob@example.com"));
            }
        }
    }
}
