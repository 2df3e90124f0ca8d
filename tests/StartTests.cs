/*
 * Exercises the agent's start-up path end to end. A test agent is opened, given a files backup
 * task and reopened. It is then either started in process or driven through Program.Run with
 * command-line arguments, and the result is checked through the agent's own queries. AddBackupTask
 * is the shared setup that gives each run one file to upload. The last two tests check how
 * arguments are refused by exit code and read the configuration file shipped with the agent
 * assembly.
 */
using System.IO;
using System.Linq;
using IBardCommon.Paths;
using IBardCoreStructure.DataElements;
using IBardCoreStructure.FunctionalSubsystems.Crypt;
using IBardCoreStructure.HighLevelLogic.GUI;
using IBardCoreStructure.TaskScheduler;
using Xunit;
using ZaldaVia;
using ZaldaVia.RecoveryInfo;

namespace IBard.Core.Tests
{
    public class StartTests
    {
        /// <summary>
        /// Writes Docs/a.txt into the test's local folder and registers Docs as a backup root under
        /// the user root handle, with no encryption and the given schedule id. It returns the
        /// registered folder.
        /// </summary>
        private static IBardLocalPath AddBackupTask(TestAgent test, AgentFacade agent, long scheduleId)
        {
            test.WriteFile("Docs/a.txt", "alpha");
            IBardLocalPath docs = IBardLocalPath.Wrap(Path.Combine(test.Local, "Docs"));
            agent.TaskManagement.AddFilesBackupTasks(agent.UserQueries.GetUserRootHandle(),
                new NewFilesBackupParams(EncryptionType.None, false, false, scheduleId, null, false), GuiProviderContext.InteractiveGui, docs);
            return docs;
        }

        [Fact]
        public void AgentRunRecoversWhatWasLeftAndSynchronizesTheRoots()
        {
            using (var test = new TestAgent().Paid())
            {
                var agent = test.Open();
                // Uses the default backup-task schedule, so this test needs no schedule of its own
                // for the task.
                AddBackupTask(test, agent, agent.Schedules.GetDefaultSchedule(ScheduleType.BackupTask).ProfileId);
                var schedule = new Schedule { Name = "Nightly", Type = ScheduleType.AppBackup };
                schedule.Triggers.Add(new DailyTrigger { BeginTime = new System.TimeSpan(23, 0, 0) });
                // The Nightly schedule is only registered as crash-recovery info and never
                // persisted. Finding it among the descriptors after the restart therefore shows
                // that Start replays the leftover recovery record.
                agent.CrashRecoveryManager.Register(new SchedulePersistCrashRecoveryInfo(schedule));

                // Opening again replaces the handle, so everything checked below has to be read
                // back from the profile.
                agent = test.Open();
                agent.Start();

                // WaitForIdle returns false when TestAgent.Wait elapses before the background work
                // settles.
                Assert.True(agent.WaitForIdle(TestAgent.Wait));
                Assert.Contains(agent.Schedules.GetSchedulesDescriptors(), d => d.Name == "Nightly");
                Assert.True(agent.UserQueries.IsExists(IBardVisualRemotePath.Wrap("/user@example.com/Docs/a.txt")));
            }
        }

        [Fact]
        public void TaskCommandLineRunsItsTrigger()
        {
            using (var test = new TestAgent().Paid())
            {
                var agent = test.Open();
                var schedule = new Schedule { Name = "Hourly", Type = ScheduleType.AppBackup };
                schedule.Triggers.Add(new DailyTrigger { BeginTime = new System.TimeSpan(1, 0, 0) });
                agent.Schedules.Persist(schedule);
                // The id is assigned when the schedule is persisted, so it is looked up by name to
                // link the backup task to it.
                long scheduleId = agent.Schedules.GetSchedulesDescriptors().Single(d => d.Name == "Hourly").ProfileId;
                AddBackupTask(test, agent, scheduleId);
                // Single requires exactly the one daily trigger added above; its id is also
                // assigned on persist.
                long triggerId = agent.Schedules.GetSchedule(scheduleId).Triggers.Single().Id.Value;
                // The test agent is disposed so that Program.Run can open the same profile itself.
                test.Agent.Dispose();

                // Runs the entry point as a scheduled task would: -id carries this agent's profile
                // hash and -t names the trigger to run. The empty reader supplies no console
                // input. Exit code 0 and the uploaded a.txt show that the trigger's backup ran.
                int exitCode = Program.Run(new[] { "-task", "Run_IBard_DB_Backup", "-id", agent.ProfileHash, "-t", triggerId.ToString() },
                    test.Settings, new StringReader(string.Empty));

                Assert.Equal(0, exitCode);
                Assert.True(test.Open().UserQueries.IsExists(IBardVisualRemotePath.Wrap("/user@example.com/Docs/a.txt")));
            }
        }

        [Fact]
        public void UnknownArgumentsAreRefused()
        {
            using (var test = new TestAgent())
            {
                // The test expects exit code 2 for an unknown switch and 3 for a complete task
                // command whose -id is "other".
                Assert.Equal(2, Program.Run(new[] { "-x" }, test.Settings, new StringReader(string.Empty)));
                Assert.Equal(3, Program.Run(new[] { "-task", "Run_IBard_DB_Backup", "-id", "other", "-t", "1" }, test.Settings, new StringReader(string.Empty)));
            }
        }

        [Fact]
        public void TheShippedSettingsLeaveTheMachineIdToTheMachineName()
        {
            // Loads the file named after the agent assembly plus ".config" and collects every add
            // element in it.
            var settings = System.Xml.Linq.XDocument.Load(typeof(AgentFacade).Assembly.Location + ".config").Descendants("add");
            // Single throws unless exactly one add element has the key MachineSid; its value
            // attribute must be empty.
            Assert.Equal("", settings.Single(a => (string)a.Attribute("key") == "MachineSid").Attribute("value").Value);
        }
    }
}
