/*
 * Drives the facade's transfer and tree-editing actions against an opened agent: uploading through
 * CopyToCymeVel, restoring, creating folders, deleting, renaming, moving and version control, each
 * with the cases it refuses. Helpers build remote paths under the account root (R), local paths
 * under test.Local (L), internal paths (Id) and one-child groups (Children) for delete and move.
 * Upload writes a local file, copies it up and waits for idle. Refusals that do not throw are
 * found with Said, which searches the recorded GUI calls for text such as a localized resource
 * string. The recorded GUI's YesNoAnswer, NextYesNoAnswers, PathToRestoreTo and FolderToMoveTo
 * answer the dialogs the actions open, so each test sets them before the action that asks. Backup
 * and OtherMachine let a test make a backup root, also from a second profile of the same login.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using IBardCommon.Paths;
using IBardCommon.Paths.LocalPaths;
using IBardCoreStructure.DataElements;
using IBardCoreStructure.FunctionalSubsystems.CachedFileSystem;
using IBardCoreStructure.FunctionalSubsystems.Crypt;
using IBardCoreStructure.FunctionalSubsystems.Exceptions;
using IBardCoreStructure.FunctionalSubsystems.LocalDBManagement;
using IBardCoreStructure.FunctionalSubsystems.TransferTasksManagement;
using IBardCoreStructure.HighLevelLogic.Exceptions;
using IBardCoreStructure.HighLevelLogic.GUI;
using IBardCoreStructure.RemoteCommunication.Exceptions.RSyncExceptions;
using IBardCoreStructure.TaskScheduler;
using Xunit;
using ZaldaVia;

namespace IBard.Core.Tests
{
    public class UserActionsFacadeTests
    {
        private const GuiProviderContext G = GuiProviderContext.InteractiveGui;

        /// <summary>
        /// Unlike the other test class, this R adds the separator itself: R("") is the account root
        /// and R("A/C") becomes the root path plus "/A/C".
        /// </summary>
        private static IBardVisualRemotePath R(string rel)
        {
            return IBardVisualRemotePath.Wrap("/user@example.com" + (rel.Length == 0 ? "" : "/" + rel));
        }

        private static IBardLocalPath L(TestAgent test, string rel)
        {
            return IBardLocalPath.Wrap(Path.Combine(test.Local, rel));
        }

        /// <summary>
        /// Tells the queries that the parent changed before looking the element up, as Exists does
        /// too, so each lookup follows the test's latest uploads, moves and renames.
        /// </summary>
        private static InternalPath Id(AgentFacade agent, string rel)
        {
            agent.UserQueries.NotifyChangeInNotSharingParent(R(rel).GetParent());
            using (IFileSystemHandle h = agent.UserQueries.ObtainFileSystemHandle(R(rel)))
            {
                return h.GetInternalPath();
            }
        }

        /// <summary>
        /// Builds the group that delete and move take: e.g. Children(agent, "", "a.txt") gives the
        /// account root's internal path as parent and a.txt's last id as the single child.
        /// </summary>
        private static FolderChildrenIdsGroup Children(AgentFacade agent, string parent, string child)
        {
            InternalPath id = Id(agent, parent + "/" + child);
            return new FolderChildrenIdsGroup { ParentFolderIdPath = id.GetParent(), ChildrenIds = new List<ulong> { id.Last } };
        }

        /// <summary>
        /// The local file is written under test.Local at rel and uploaded with its file name only,
        /// so "1/a.txt" with target "A" lands as A/a.txt; target "" means the account root.
        /// </summary>
        private static void Upload(TestAgent test, string rel, string text, string target = "")
        {
            test.WriteFile(rel, text);
            // With CopyItem the local file stays; a refused copy shows a message rather than
            // throwing, and the wait for idle below is still asserted.
            test.Agent.UserActions.CopyToCymeVel(R(target), L(test, rel), Path.GetFileName(rel), AddItemEffect.CopyItem, null, false, G);
            Assert.True(test.Agent.WaitForIdle(TestAgent.Wait));
        }

        private static bool Said(AgentFacade agent, string text)
        {
            return agent.Gui.Gui.Calls.Any(c => c.Contains(text));
        }

        /// <summary>
        /// Same login, server and SQL directory but another machine SID and its own profile and
        /// tasks directories under test.Root, so an AgentFacade built from it acts as a second
        /// computer of the same account.
        /// </summary>
        private static AgentSettings OtherMachine(TestAgent test)
        {
            var s = test.Settings;
            return new AgentSettings { Login = s.Login, MachineSid = "S-1-5-21-2", ProfilesDirectory = Path.Combine(test.Root, "Profiles2"),
                ServerDirectory = s.ServerDirectory, ScheduledTasksDirectory = Path.Combine(test.Root, "Tasks2"), SqlServerDirectory = s.SqlServerDirectory };
        }

        private static bool Exists(AgentFacade agent, string rel)
        {
            agent.UserQueries.NotifyChangeInNotSharingParent(R(rel).GetParent());
            return agent.UserQueries.IsExists(R(rel));
        }

        /// <summary>Makes a local folder a backup task's root (paid plan) and synchronizes it.</summary>
        private static void Backup(AgentFacade agent, string localFolder)
        {
            // The new task uses the default backup schedule, unencrypted, with the local folder as
            // its root.
            long scheduleId = agent.Schedules.GetDefaultSchedule(ScheduleType.BackupTask).ProfileId;
            agent.TaskManagement.AddFilesBackupTasks(agent.UserQueries.GetUserRootHandle(),
                new NewFilesBackupParams(EncryptionType.None, false, false, scheduleId, null, false), G, IBardLocalPath.Wrap(localFolder));
            // Synchronizes actively straight away instead of waiting for the schedule, then waits
            // until the agent is idle so the folder is on the service.
            agent.SynchronizationManager.SynchronizeNowActively(IBardLocalPath.Wrap(localFolder));
            Assert.True(agent.WaitForIdle(TestAgent.Wait));
        }

        [Fact]
        public void UploadCopiesATreeWithItsBytes()
        {
            using (var test = new TestAgent())
            {
                var agent = test.Open();
                test.WriteFile("Up/a.txt", "alpha");
                test.WriteFile("Up/Sub/b.txt", "beta");
                // The array overload copies the whole Up tree, subfolder included.
                agent.UserActions.CopyToCymeVel(R(""), new[] { L(test, "Up") }, AddItemEffect.CopyItem, null, false, G);
                Assert.True(agent.WaitForIdle(TestAgent.Wait));
                // Restores the remote folder under test.Root with the new name Back; both files
                // must come back with their bytes.
                agent.UserActions.Restore(R("Up"), MountedLocalPath.Wrap(test.Root), "Back", G, null);
                Assert.True(agent.WaitForIdle(TestAgent.Wait));
                Assert.Equal("alpha", File.ReadAllText(Path.Combine(test.Root, "Back/a.txt")));
                Assert.Equal("beta", File.ReadAllText(Path.Combine(test.Root, "Back/Sub/b.txt")));
            }
        }

        [Fact]
        public void UploadRefusalsAndShareItemDeletingLocalCopies()
        {
            using (var test = new TestAgent().Paid())
            {
                var agent = test.Open();
                test.WriteFile("Docs/d.txt", "delta");
                Backup(agent, Path.Combine(test.Local, "Docs"));
                Upload(test, "a.txt", "alpha");
                // Target a.txt is a file, so the copy is refused with the wrong-target message.
                Upload(test, "b.txt", "beta", "a.txt");
                Assert.True(Said(agent, Language.Resource.UAF_WrongCopyTarget));
                // Docs is a synchronized backup root, so a plain copy into it is refused.
                Upload(test, "b.txt", "beta", "Docs");
                Assert.True(Said(agent, Language.Resource.UAF_CopyAttemptToSynchronizedDir));
                // Two nested folders of 100 characters each plus a 44-character file name make a
                // remote path the service refuses as too long.
                string longName = new string('n', 100);
                agent.UserActions.CreateFolder(R(""), longName, EncryptionType.None, G);
                agent.UserActions.CreateFolder(R(longName), longName, EncryptionType.None, G);
                Upload(test, new string('f', 40) + ".txt", "phi", longName + "/" + longName);
                Assert.True(Said(agent, Language.Resource.FE_PathTooLong));
                // Every attempt at b.txt went to a refused target, so it never reached the root.
                Assert.False(Exists(agent, "b.txt"));
                test.WriteFile("Moved/m.txt", "mu");
                // With ShareItem the folder is uploaded and the local copy removed, as the two
                // checks below show.
                agent.UserActions.CopyToCymeVel(R(""), new[] { L(test, "Moved") }, AddItemEffect.ShareItem, null, false, G);
                Assert.True(agent.WaitForIdle(TestAgent.Wait));
                Assert.True(Exists(agent, "Moved/m.txt"));
                Assert.False(File.Exists(Path.Combine(test.Local, "Moved/m.txt")));
                agent.Server.LogOn("other@example.com", null);
                // After the account root is handed to another owner it still exists, but a new
                // upload is refused for lack of write privilege.
                agent.UserActions.ChangeFileOwner(agent.UserQueries.GetUserRootHandle(), "other@example.com");
                Assert.True(Exists(agent, ""));
                Upload(test, "n.txt", "nu");
                Assert.True(Said(agent, Language.Resource.TT_NoWritePrivilage));
            }
        }

        [Fact]
        public void RestoreToTheSynchronizedPlaceOrAnAskedTarget()
        {
            using (var test = new TestAgent().Paid())
            {
                var agent = test.Open();
                test.WriteFile("Docs/a.txt", "alpha");
                Backup(agent, Path.Combine(test.Local, "Docs"));
                File.Delete(Path.Combine(test.Local, "Docs/a.txt"));
                // Docs/a.txt belongs to a synchronized root, so this overload restores it to its
                // local place without asking.
                agent.UserActions.Restore(R("Docs/a.txt"), G);
                Upload(test, "b.txt", "beta");
                agent.Gui.Gui.PathToRestoreTo = test.Root;
                // b.txt has no local place, so the target is asked for and answered by
                // PathToRestoreTo.
                agent.UserActions.Restore(new[] { R("b.txt") }, G);
                Assert.True(agent.WaitForIdle(TestAgent.Wait));
                Assert.Equal("alpha", File.ReadAllText(Path.Combine(test.Local, "Docs/a.txt")));
                Assert.Equal("beta", File.ReadAllText(Path.Combine(test.Root, "b.txt")));
                // An empty list of paths is refused with ArgumentException.
                Assert.Throws<ArgumentException>(() => agent.UserActions.Restore(new IBardVisualRemotePath[0], G));

                // an encrypted element restores with the profile's own key, which another profile of the same login does not make
                test.WriteFile("s.txt", "sigma");
                // UseProfileSettings encrypts the upload with this profile's key.
                agent.UserActions.CopyToCymeVel(R(""), L(test, "s.txt"), "s.txt", AddItemEffect.CopyItem,
                    new IBardCoreStructure.RemoteCommunication.RemoteFileDescription(EncryptionType.UseProfileSettings, false, false), false, G);
                Assert.True(agent.WaitForIdle(TestAgent.Wait));
                // The second profile is disposed before the own restore runs.
                using (var other = new AgentFacade(OtherMachine(test)))
                {
                    other.UserActions.Restore(R("s.txt"), MountedLocalPath.Wrap(test.Root), "other.txt", G, null);
                    Assert.True(other.WaitForIdle(TestAgent.Wait));
                }
                agent.UserActions.Restore(R("s.txt"), MountedLocalPath.Wrap(test.Root), "own.txt", G, null);
                Assert.True(agent.WaitForIdle(TestAgent.Wait));
                Assert.Equal("sigma", File.ReadAllText(Path.Combine(test.Root, "own.txt")));
                // The other profile may write no file or a file with other content, but never the
                // plain text.
                Assert.False(File.Exists(Path.Combine(test.Root, "other.txt")) && File.ReadAllText(Path.Combine(test.Root, "other.txt")) == "sigma");
            }
        }

        [Fact]
        public void DecliningTheRestoreTargetRestoresNothing()
        {
            using (var test = new TestAgent())
            {
                var agent = test.Open();
                Upload(test, "b.txt", "beta");
                // PathToRestoreTo is left unset, so the target question gets no answer and Restore
                // returns an empty result.
                Assert.Empty(agent.UserActions.Restore(R("b.txt"), G));
            }
        }

        [Fact]
        public void CreateFolderInAllFormsAndItsRefusals()
        {
            using (var test = new TestAgent().Paid())
            {
                var agent = test.Open();
                agent.UserActions.CreateFolder(R(""), "A", EncryptionType.None, G);
                // Besides the GUI overload, folders are created by internal path and by handle;
                // these two overloads report refusals by throwing.
                agent.UserActions.CreateFolder(Id(agent, ""), "B", EncryptionType.None);
                using (IFileSystemHandle a = agent.UserQueries.ObtainFileSystemHandle(R("A")))
                {
                    agent.UserActions.CreateFolder(a, "C", EncryptionType.None);
                    Assert.True(Exists(agent, "B") && Exists(agent, "A/C"));
                    // A colon in the name is refused as an invalid folder name, and a second C as
                    // already existing.
                    Assert.Throws<InvalidFolderNameException>(() => agent.UserActions.CreateFolder(a, "x:y", EncryptionType.None));
                    Assert.Throws<RemoteElementAlreadyExistException>(() => agent.UserActions.CreateFolder(a, "C", EncryptionType.None));
                }
                test.WriteFile("Docs/d.txt", "delta");
                Backup(agent, Path.Combine(test.Local, "Docs"));
                // Folders cannot be created inside a synchronized backup root.
                Assert.Throws<AddToSynchronizedDirectoryException>(() => agent.UserActions.CreateFolder(Id(agent, "Docs"), "E", EncryptionType.None));
            }
        }

        [Fact]
        public void DeleteRemovesElementsAndChecksTheRevision()
        {
            using (var test = new TestAgent())
            {
                var agent = test.Open();
                Upload(test, "a.txt", "alpha");
                Upload(test, "b.txt", "beta");
                // Deletion takes the parent's internal path plus the ids of the children to
                // remove.
                agent.UserActions.DeleteFromCymeVel(Children(agent, "", "a.txt"), G);
                Assert.False(Exists(agent, "a.txt"));
                // 12345 is not b.txt's revision, so the checked delete throws and b.txt is kept.
                Assert.Throws<FileRevisionMismatchException>(() => agent.UserActions.DeleteFromCymeVelWithRevisionCheck(G, R("b.txt"), 12345));
                Assert.True(Exists(agent, "b.txt"));
            }
        }

        [Fact]
        public void DeleteDisablesAnotherMachinesRootOnlyAfterYes()
        {
            using (var test = new TestAgent().Paid())
            {
                test.WriteFile("Other/c.txt", "gamma");
                using (var other = new AgentFacade(OtherMachine(test)))
                {
                    // The other machine makes Other a backup root of its own and is disposed
                    // before this agent opens.
                    Backup(other, Path.Combine(test.Local, "Other"));
                }
                var agent = test.Open();
                // Exactly one root of another machine SID lies at Other.
                Assert.Single(agent.UserActions.GetSynchronizedRootsWithOtherSids(R("Other")));
                // Deleting such a root asks first: No leaves the folder, Yes deletes it.
                agent.Gui.Gui.YesNoAnswer = YesNoDialogResult.No;
                agent.UserActions.DeleteFromCymeVel(Children(agent, "", "Other"), G);
                Assert.True(Exists(agent, "Other"));
                agent.Gui.Gui.YesNoAnswer = YesNoDialogResult.Yes;
                agent.UserActions.DeleteFromCymeVel(Children(agent, "", "Other"), G);
                Assert.False(Exists(agent, "Other"));
            }
        }

        [Fact]
        public void RenameDisablesAnotherMachinesRootAfterYes()
        {
            using (var test = new TestAgent().Paid())
            {
                test.WriteFile("Other/c.txt", "gamma");
                using (var other = new AgentFacade(OtherMachine(test)))
                {
                    Backup(other, Path.Combine(test.Local, "Other"));
                }
                var agent = test.Open();
                agent.Gui.Gui.YesNoAnswer = YesNoDialogResult.Yes;
                // After a Yes the rename goes through and the renamed folder no longer counts as
                // another machine's root.
                Assert.True(agent.UserActions.RenameWithCymeVelWithGui(null, Id(agent, "Other"), "Renamed", G));
                Assert.Empty(agent.UserActions.GetSynchronizedRootsWithOtherSids(R("Renamed")));
            }
        }

        [Fact]
        public void RenameRemotelyAndItsRefusals()
        {
            using (var test = new TestAgent())
            {
                var agent = test.Open();
                Upload(test, "a.txt", "alpha");
                Upload(test, "b.txt", "beta");
                // Rename by internal path with no local path; it returns true once done.
                Assert.True(agent.UserActions.RenameWithCymeVelWithGui(null, Id(agent, "a.txt"), "c.txt", G));
                Assert.True(Exists(agent, "c.txt") && !Exists(agent, "a.txt"));
                // A slash in the new name is invalid, and renaming onto the existing b.txt is
                // refused.
                Assert.Throws<InvalidFolderNameException>(() => agent.UserActions.RenameWithCymeVelWithGui(null, Id(agent, "c.txt"), "x/y", G));
                Assert.Throws<RemoteElementAlreadyExistException>(() => agent.UserActions.RenameWithCymeVelWithGui(null, Id(agent, "c.txt"), "b.txt", G));

                // a rename the service refuses (a read-only share) releases its locks: trying again is refused the same way
                agent.UserActions.CreateFolder(R(""), "Docs", EncryptionType.None, G);
                // Docs is shared read only with the second account, whose rename attempts must
                // fail with access denied.
                Upload(test, "d.txt", "delta", "Docs");
                using (var bob = new TestAgent("bob@example.com"))
                {
                    bob.Settings.ServerDirectory = test.Settings.ServerDirectory;
                    bob.Open();
                    agent.UserActions.ShareFile(R("Docs"), "bob@example.com", true, false, G);
                    for (int i = 0; i < 2; i++)
                        Assert.Throws<FileAccessDeniedException>(() => bob.Agent.UserActions.RenameWithCymeVelWithGui(null, Id(bob.Agent, "Docs/d.txt"), "e.txt", G));
                }
            }
        }

        [Fact]
        public void RenameOfASynchronizedElementRenamesItOnDiskToo()
        {
            using (var test = new TestAgent().Paid())
            {
                var agent = test.Open();
                test.WriteFile("Docs/a.txt", "alpha");
                Backup(agent, Path.Combine(test.Local, "Docs"));
                agent.Gui.Gui.YesNoAnswer = YesNoDialogResult.Yes;
                // A rename by internal path inside a synchronized root also renames the local
                // file.
                Assert.True(agent.UserActions.RenameWithCymeVelWithGui(null, Id(agent, "Docs/a.txt"), "b.txt", G));
                Assert.True(File.Exists(Path.Combine(test.Local, "Docs/b.txt")) && Exists(agent, "Docs/b.txt"));
                // This overload starts from the local path and renames both sides the same way.
                agent.UserActions.RenameWithCymeVelWithGui(L(test, "Docs/b.txt"), "c.txt", G);
                Assert.True(File.Exists(Path.Combine(test.Local, "Docs/c.txt")) && Exists(agent, "Docs/c.txt"));
                Assert.False(File.Exists(Path.Combine(test.Local, "Docs/b.txt")) || Exists(agent, "Docs/b.txt"));
            }
        }

        [Fact]
        public void MoveIntoAnotherFolderOverAnExistingOneAndItsRefusals()
        {
            using (var test = new TestAgent().Paid())
            {
                var agent = test.Open();
                agent.UserActions.CreateFolder(R(""), "A", EncryptionType.None, G);
                agent.UserActions.CreateFolder(R(""), "B", EncryptionType.None, G);
                agent.UserActions.CreateFolder(R("A"), "Sub", EncryptionType.None, G);
                Upload(test, "1/a.txt", "one", "A");
                Upload(test, "2/a.txt", "two", "B");
                Upload(test, "c.txt", "gamma");
                // A plain move with no conflict needs no answer.
                agent.UserActions.MoveInCymeVel(Children(agent, "", "c.txt"), Id(agent, "B"), G);
                Assert.True(Exists(agent, "B/c.txt") && !Exists(agent, "c.txt"));
                agent.Gui.Gui.YesNoAnswer = YesNoDialogResult.Yes;
                // B already holds a.txt, so the move asks a question naming the target path,
                // answered Yes, and the file is replaced.
                agent.UserActions.MoveInCymeVel(Children(agent, "A", "a.txt"), Id(agent, "B"), G);
                Assert.True(Said(agent, "/user@example.com/B/a.txt") && !Exists(agent, "A/a.txt") && Exists(agent, "B/a.txt"));
                // Moving A into its own subfolder is refused and changes nothing.
                agent.UserActions.MoveInCymeVel(Children(agent, "", "A"), Id(agent, "A/Sub"), G);
                Assert.True(Said(agent, Language.Resource.FSM_MovingToSubdirectory));
                // Moving c.txt into the folder it is already in leaves it where it is.
                agent.UserActions.MoveInCymeVel(Children(agent, "B", "c.txt"), Id(agent, "B"), G);
                Assert.True(Exists(agent, "A/Sub") && Exists(agent, "B/c.txt"));
                test.WriteFile("Docs/d.txt", "delta");
                Backup(agent, Path.Combine(test.Local, "Docs"));
                // The GUI move takes local paths of synchronized files and asks for the remote
                // target, answered by FolderToMoveTo; d.txt leaves Docs on the service.
                agent.Gui.Gui.FolderToMoveTo = new SelectAddResponse { FilePath = R("A").FullPath };
                agent.UserActions.MoveInCymeVelWithGui(new[] { Path.Combine(test.Local, "Docs/d.txt") }, G);
                Assert.True(Exists(agent, "A/d.txt") && !Exists(agent, "Docs/d.txt"));
                // an element under transfer stays (the upload waits on its overwrite question meanwhile)
                lock (agent.Gui.Gui.NextYesNoAnswers)
                {
                    // A/d.txt already exists from the move above, so this copy asks to overwrite
                    // and cannot get its answer while the queue is locked, leaving d.txt under
                    // transfer when the move is tried.
                    agent.UserActions.CopyToCymeVel(R("A"), L(test, "Docs/d.txt"), "d.txt", AddItemEffect.CopyItem, null, false, G);
                    agent.UserActions.MoveInCymeVel(Children(agent, "A", "d.txt"), Id(agent, "B"), G);
                }
                // The move is refused with the transfer message and d.txt stays in A.
                Assert.True(agent.WaitForIdle(TestAgent.Wait) && Said(agent, Language.Resource.MP_CantMoveTransferedElement) && Exists(agent, "A/d.txt"));
                // a folder over a folder keeps what was not moved into it
                agent.UserActions.CreateFolder(R("A"), "X", EncryptionType.None, G);
                agent.UserActions.CreateFolder(R("B"), "X", EncryptionType.None, G);
                Upload(test, "3/p.txt", "p1", "A/X");
                Upload(test, "4/p.txt", "p2", "B/X");
                // The queued Yes answers the first question, about moving X over the existing X;
                // later questions, such as overwriting p.txt, get the default No, so both p.txt
                // files remain.
                agent.Gui.Gui.NextYesNoAnswers.Enqueue(YesNoDialogResult.Yes);
                agent.Gui.Gui.YesNoAnswer = YesNoDialogResult.No;
                agent.UserActions.MoveInCymeVel(Children(agent, "A", "X"), Id(agent, "B"), G);
                Assert.True(Exists(agent, "A/X/p.txt") && Exists(agent, "B/X/p.txt"));
            }
        }

        [Fact]
        public void VersioningOnThePaidPlan()
        {
            using (var test = new TestAgent().Paid())
            {
                var agent = test.Open();
                agent.Gui.Gui.YesNoAnswer = YesNoDialogResult.Yes;
                agent.UserActions.CreateFolder(R(""), "V", EncryptionType.None, G);
                // Turning on version control asks a question, answered Yes by the default above.
                agent.UserActions.TurnOnVersionControl(Id(agent, "V"), G);
                Upload(test, "1/f.txt", "one", "V");
                Upload(test, "2/f.txt", "two", "V");
                Upload(test, "3/f.txt", "three", "V");
                Upload(test, "4/f.txt", "four", "V");
                // Four uploads over the same name leave three earlier versions; sorting by Id puts
                // "one" first, as the restores below show.
                var versions = agent.UserQueries.GetFileVersions(R("V/f.txt"), G).OrderBy(v => v.Id).ToList();
                Assert.Equal(3, versions.Count);
                agent.Gui.Gui.PathToRestoreTo = test.Root;
                // This overload asks for a target, answered by PathToRestoreTo, and keeps the file
                // name.
                agent.UserActions.DownloadPreviousVersion(R("V/f.txt"), versions[0], G);
                Assert.True(agent.WaitForIdle(TestAgent.Wait));
                Assert.Equal("one", File.ReadAllText(Path.Combine(test.Root, "f.txt")));
                // The other overloads take an explicit local target, one a version object and one
                // a version id.
                agent.UserActions.DownloadPreviousVersion(R("V/f.txt"), versions[1], L(test, "v2.txt"), G);
                agent.UserActions.DownloadPreviousVersion(R("V/f.txt"), versions[2].Id, L(test, "v3.txt"), null, G);
                Assert.True(agent.WaitForIdle(TestAgent.Wait));
                Assert.Equal("two", File.ReadAllText(Path.Combine(test.Local, "v2.txt")));
                Assert.Equal("three", File.ReadAllText(Path.Combine(test.Local, "v3.txt")));
                // A version id of -1 matches no version and throws.
                Assert.Throws<FileVersionNotFoundException>(() => agent.UserActions.DownloadPreviousVersion(R("V/f.txt"), -1, L(test, "x.txt"), null, G));
                agent.UserActions.ShowPreviousVersions(Id(agent, "V/f.txt"), G);
                Assert.True(Said(agent, "ShowFilePropertiesForm"));
                // Deleting one version leaves two; DeleteAllPreviousVersions first asks, so No
                // returns false and keeps both, and Yes returns true.
                agent.UserActions.DeletePreviousVerion(R("V/f.txt"), versions[0], G);
                Assert.Equal(2, agent.UserQueries.GetFileVersions(R("V/f.txt"), G).Count);
                agent.Gui.Gui.YesNoAnswer = YesNoDialogResult.No;
                Assert.False(agent.UserActions.DeleteAllPreviousVersions(Id(agent, "V/f.txt"), G));
                Assert.Equal(2, agent.UserQueries.GetFileVersions(R("V/f.txt"), G).Count);
                agent.Gui.Gui.YesNoAnswer = YesNoDialogResult.Yes;
                Assert.True(agent.UserActions.DeleteAllPreviousVersions(Id(agent, "V/f.txt"), G));
                agent.UserActions.TurnOffVersionControl(Id(agent, "V"), G);
                // With version control off, a fifth upload over f.txt keeps no versions.
                Upload(test, "5/f.txt", "five", "V");
                Assert.Empty(agent.UserQueries.GetFileVersions(R("V/f.txt"), G));
            }
        }

        [Fact]
        public void VersioningIsRefusedOnTheUnpaidPlan()
        {
            using (var test = new TestAgent())
            {
                var agent = test.Open();
                agent.Gui.Gui.YesNoAnswer = YesNoDialogResult.Yes;
                agent.UserActions.CreateFolder(R(""), "V", EncryptionType.None, G);
                // On the unpaid plan the request only posts a background message, and later
                // overwrites keep no versions.
                agent.UserActions.TurnOnVersionControl(Id(agent, "V"), G);
                Assert.True(Said(agent, "PostBackgroundMessage"));
                Upload(test, "1/f.txt", "one", "V");
                Upload(test, "2/f.txt", "two", "V");
                Assert.Empty(agent.UserQueries.GetFileVersions(R("V/f.txt"), G));
            }
        }
    }
}
