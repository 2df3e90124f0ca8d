using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using IBardCommon.Paths;
using IBardCoreStructure.DataElements;
using IBardCoreStructure.FunctionalSubsystems.Crypt;
using IBardCoreStructure.FunctionalSubsystems.LocalDBManagement;
using IBardCoreStructure.HighLevelLogic.BGSynchronizationManagement;
using IBardCoreStructure.HighLevelLogic.Exceptions;
using IBardCoreStructure.HighLevelLogic.GUI;
using IBardCoreStructure.TaskScheduler;
using Xunit;
using ZaldaVia;

/// <summary>The TaskManagementFacade jobs through the agent AgentFacade builds.</summary>
public class TaskManagementFacadeTests
{
    private static readonly IBardVisualRemotePath UserRoot = IBardVisualRemotePath.Wrap("/user@example.com");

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
        string path = Path.Combine(test.Local, name);
        Directory.CreateDirectory(path);
        return IBardLocalPath.Wrap(path);
    }

    /// <summary>Each count TasksInProgressChanged gives; the last must be 0.</summary>
    private static List<int> Counts(AgentFacade agent)
    {
        var counts = new List<int>();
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
        using (var test = new TestAgent().Paid())
        {
            var agent = test.Open();
            test.WriteFile("Docs/a.txt", "alpha");
            var counts = Counts(agent);
            IBardLocalPath docs = IBardLocalPath.Wrap(Path.Combine(test.Local, "Docs"));

            AddBackup(agent, docs, synchronizeNow: true);

            Assert.True(agent.WaitForIdle(TestAgent.Wait));
            Assert.Equal(0, counts.Last());
            Assert.Contains(1, counts);
            ISynchronizationRoot root = agent.SynchronizationDatabase.GetRootNode(docs);
            Assert.Equal(UserRoot.Combine("Docs"), root.TargetRemotePath);
            Assert.Equal(agent.Schedules.GetDefaultSchedule(ScheduleType.BackupTask).ProfileId, root.ScheduleID);
            Assert.False(root.TwoWaySync);
            Assert.Contains(Remote(test).GetSynchronizedRoots(), r => r.Name == "Docs");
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
            Assert.Throws<NotSupportedException>(() => AddBackup(agent, Folder(test, "Docs")));
        }
    }

    [Fact]
    public void FilesBackupTaskIsRefusedWhereItWouldClashWithRootsSharingOrPrivileges()
    {
        using (var test = new TestAgent().Paid())
        {
            var agent = test.Open();
            AddBackup(agent, Folder(test, "Docs"));
            test.Agent.Server.AddSubuser(test.Settings.Login, "other@example.com");

            Assert.Throws<AddToSynchronizedDirectoryException>(() => AddBackup(agent, Folder(test, "Inner"), parent: UserRoot.Combine("Docs")));
            Assert.Throws<OverwriteSynchronizedElementsException>(() => AddBackup(agent, Folder(test, "Other/Docs")));
            AddBackup(agent, IBardLocalPath.Wrap(test.Local)); // contains the Docs root: shown, not added
            Assert.Contains(agent.Gui.Gui.Calls, c => c.StartsWith("PostBackgroundMessage"));
            agent.UserActions.CreateFolder(UserRoot, "Team", EncryptionType.None, GuiProviderContext.InteractiveGui);
            agent.UserActions.ShareFile(UserRoot.Combine("Team"), "other@example.com", true, true, GuiProviderContext.InteractiveGui);
            Assert.Throws<ConcurrentSharingAndSynchronizationException>(() => AddBackup(agent, Folder(test, "Shared"), parent: UserRoot.Combine("Team")));
            agent.UserActions.CreateFolder(UserRoot, "Theirs", EncryptionType.None, GuiProviderContext.InteractiveGui);
            foreach (var path in new[] { UserRoot.Combine("Theirs"), UserRoot })
            {
                using (var handle = agent.UserQueries.ObtainFileSystemHandle(path))
                {
                    agent.UserActions.ChangeFileOwner(handle, "other@example.com");
                }
            }
            agent = test.Open();
            Assert.Throws<NoWritePrivilageException>(() => AddBackup(agent, Folder(test, "Mine"), parent: UserRoot.Combine("Theirs")));

            Assert.Single(agent.SynchronizationDatabase.GetRootElements());
        }
    }

    [Fact]
    public void ANameClashAsksTheGuiToOverwriteOrCancel()
    {
        using (var test = new TestAgent().Paid())
        {
            var agent = test.Open();
            agent.UserActions.CreateFolder(UserRoot, "Photos", EncryptionType.None, GuiProviderContext.InteractiveGui);
            agent = test.Open(); // a fresh cached tree with the folder
            IBardLocalPath photos = Folder(test, "Photos");

            agent.Gui.Gui.YesNoAnswer = YesNoDialogResult.No;
            AddBackup(agent, photos);
            Assert.Empty(agent.SynchronizationDatabase.GetRootElements());
            agent.Gui.Gui.YesNoAnswer = YesNoDialogResult.Yes;
            AddBackup(agent, photos);

            Assert.Equal(UserRoot.Combine("Photos"), agent.SynchronizationDatabase.GetRootNode(photos).TargetRemotePath);
            Assert.Equal(new[] { "Photos" }, Remote(test).GetSynchronizedRoots().Select(r => r.Name));
            Assert.Equal(3, agent.Gui.Gui.Calls.Count(c => c.StartsWith("ShowYesNoDialog"))); // overwrite? change name? then overwrite?
        }
    }
}
