using System;
using System.IO;
using System.Linq;
using IBardCommon.Paths;
using IBardCoreStructure.DataElements;
using IBardCoreStructure.FunctionalSubsystems.Crypt;
using IBardCoreStructure.HighLevelLogic.GUI;
using IBardCoreStructure.TaskScheduler;
using Xunit;
using ZaldaVia;

public class StartTests
{
    [Fact]
    public void BackupTaskIsSynchronizedByTheAgentRun()
    {
        using (var test = new TestAgent().Paid())
        {
            var agent = test.Open();
            test.WriteFile("Docs/a.txt", "alpha");
            long scheduleId = agent.Schedules.GetDefaultSchedule(ScheduleType.BackupTask).ProfileId;
            var parameters = new NewFilesBackupParams(EncryptionType.None, false, false, scheduleId, null, false);
            agent.TaskManagement.AddFilesBackupTasks(agent.UserQueries.GetUserRootHandle(), parameters, GuiProviderContext.InteractiveGui,
                IBardLocalPath.Wrap(Path.Combine(test.Local, "Docs")));
            Console.WriteLine(string.Join("\n", agent.Gui.Gui.Calls));
            Assert.NotNull(agent.SynchronizationDatabase.GetRootNode(IBardLocalPath.Wrap(Path.Combine(test.Local, "Docs"))));
            agent = test.Open();
            agent.Start();
            Assert.True(agent.WaitForIdle(TestAgent.Wait));
            Assert.True(agent.UserQueries.IsExists(IBardVisualRemotePath.Wrap("/user@example.com/Docs/a.txt")));
        }
    }
}
