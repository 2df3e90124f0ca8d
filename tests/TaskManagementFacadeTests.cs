using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using IBardCommon.Paths;
using IBardCoreStructure.DataElements;
using IBardCoreStructure.FunctionalSubsystems.Crypt;
using IBardCoreStructure.FunctionalSubsystems.LocalDBManagement;
using IBardCoreStructure.HighLevelLogic.BGSynchronizationManagement;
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
}
