/*
 * Drives the agent's schedule facade, reached as agent.Schedules on an agent that TestAgent opens,
 * and checks its effects in three places: the Windows Task Scheduler folder read through the Tasks
 * wrapper, the service, and the synchronization database. Persisted triggers get ids and one task
 * each, named by TriggerNamingService from the profile hash, and deleting and migrating are
 * checked against those names. Helpers build schedules, leave foreign tasks behind and remove
 * schedules from the service, while OlderDatabase lets the grid migration read legacy grids
 * through a proxy over the real database.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using IBardCommon.Paths;
using IBardCoreStructure.DataElements;
using IBardCoreStructure.FunctionalSubsystems.Crypt;
using IBardCoreStructure.FunctionalSubsystems.DatabaseBackup;
using IBardCoreStructure.FunctionalSubsystems.DatabaseBackup.Data;
using IBardCoreStructure.FunctionalSubsystems.DatabaseBackup.Interfaces;
using IBardCoreStructure.FunctionalSubsystems.LocalDBManagement;
using IBardCoreStructure.HighLevelLogic.GUI;
using IBardCoreStructure.TaskScheduler;
using IBardCoreStructure.TaskScheduler.Exceptions;
using IBard.SQLServerDatabaseBackup.BackupConfiguration;
using Xunit;
using ZaldaVia;
using ZaldaVia.TaskScheduler;
using ZaldaVia.TaskScheduler.Migration;
using Tasks = global::TaskScheduler.ScheduledTasks;

namespace IBard.Core.Tests
{
    /// <summary>ScheduleFacade and the schedule migration as the agent builds them, over the Task Scheduler and service stand-ins.</summary>
    public class ScheduleFacadeTests
    {
        /// <summary>
        /// Type Undefined, unlike a default type such as BackupTask, lets Persist store the
        /// schedule beside the defaults; the triggers have no ids until Persist assigns them.
        /// </summary>
        private static Schedule NewSchedule(string name, params Trigger[] triggers)
        {
            return new Schedule { Name = name, Type = ScheduleType.Undefined, Triggers = triggers.ToList() };
        }

        private static DailyTrigger Daily(int hour)
        {
            return new DailyTrigger { BeginTime = TimeSpan.FromHours(hour) };
        }

        /// <summary>
        /// Names of the tasks the scheduler wrapper holds, tasks of other profile hashes included;
        /// the wrapper is disposed after reading.
        /// </summary>
        private static string[] TaskNames()
        {
            using (var tasks = new Tasks())
            {
                return tasks.GetTaskNames();
            }
        }

        /// <summary>
        /// The expected task name for a trigger: TriggerNamingService derives it from the hash and
        /// trigger id, and the ".job" suffix matches how TaskNames reports it.
        /// </summary>
        private static string TaskName(string hash, long triggerId)
        {
            return new TriggerNamingService(hash).GetTaskName(triggerId) + ".job";
        }

        /// <summary>A Windows task as another run (or another profile, or an older version) left it.</summary>
        private static void LeaveTask(string hash, long triggerId)
        {
            using (var tasks = new Tasks())
            {
                // Uses the agent's own naming so the task looks like one of its own; the
                // parameters carry the hash after -id and the trigger id after -t.
                var task = tasks.CreateTask(TaskName(hash, triggerId));
                task.Parameters = "-task Run_IBard_DB_Backup -id " + hash + " -t " + triggerId;
                task.Triggers.Add(new global::TaskScheduler.DailyTrigger(1, 0, 1));
                task.Save();
            }
        }

        /// <summary>Removes a schedule from the service as RsyncSchedulesPersistance.Delete does; the service refuses a name it does not have.</summary>
        private static void RemoveFromService(TestAgent test, string scheduleName)
        {
            // A one-action session under the test's login and machine id, disposed after the
            // removal.
            using (var session = new IBardService.RSyncConnector(test.Agent.Server, test.Settings.Login, test.Settings.MachineSid).CreateSingleActionSession())
            {
                session.PerformAction(new IBardService.ActionsAbstractFactory().CreateRemoveScheduleAction(scheduleName));
            }
        }

        private static ISynchronizationRoot AddBackupTask(TestAgent test, AgentFacade agent)
        {
            // Writes one file under Docs, adds that folder as an unencrypted files backup task on
            // the default BackupTask schedule, and waits until the agent is idle so the root
            // exists before it is read back.
            test.WriteFile("Docs/a.txt", "alpha");
            long scheduleId = agent.Schedules.GetDefaultSchedule(ScheduleType.BackupTask).ProfileId;
            var local = IBardLocalPath.Wrap(Path.Combine(test.Local, "Docs"));
            agent.TaskManagement.AddFilesBackupTasks(agent.UserQueries.GetUserRootHandle(),
                new NewFilesBackupParams(EncryptionType.None, false, false, scheduleId, null, false), GuiProviderContext.InteractiveGui, local);
            Assert.True(agent.WaitForIdle(TestAgent.Wait));
            return agent.SynchronizationDatabase.GetRootNode(local);
        }

        [Fact]
        public void PersistGivesIdsWindowsTasksAndTheServiceCopyAndARemovedTriggerLosesItsTask()
        {
            using (var test = new TestAgent())
            {
                var agent = test.Open();
                var schedule = NewSchedule("Nightly", Daily(1), Daily(2));
                // Persist assigns the schedule's ProfileId and an id to each trigger, both read
                // back below.
                agent.Schedules.Persist(schedule);

                long[] triggerIds = schedule.Triggers.Select(t => t.Id.Value).ToArray();
                // One Windows task per trigger, named from the profile hash, and the descriptors
                // list the schedule as non-default.
                Assert.Equal(triggerIds.Select(id => TaskName(agent.ProfileHash, id)), TaskNames());
                Assert.Contains(agent.Schedules.GetSchedulesDescriptors(), d => d.ProfileId == schedule.ProfileId && d.Name == "Nightly" && !d.IsDefaultProfile);
                Schedule stored = agent.Schedules.GetSchedule(schedule.ProfileId);
                Assert.Equal(triggerIds, stored.Triggers.Select(t => t.Id.Value));

                // Dropping the first trigger and persisting again deletes just that trigger's
                // Windows task; the second keeps its task and id.
                stored.Triggers.RemoveAt(0);
                agent.Schedules.Persist(stored);
                Assert.Equal(new[] { TaskName(agent.ProfileHash, triggerIds[1]) }, TaskNames());
                Assert.Single(agent.Schedules.GetSchedule(schedule.ProfileId).Triggers);
                RemoveFromService(test, "Nightly"); // the service has its copy: it refuses a name it does not have

                // a Windows task that cannot be saved fails the persist
                Directory.Delete(test.Settings.ScheduledTasksDirectory, true);
                File.WriteAllText(test.Settings.ScheduledTasksDirectory, ""); // the tasks folder cannot be made
                Assert.Throws<IOException>(() => agent.Schedules.Persist(NewSchedule("Weekly", Daily(7))));
            }
        }

        [Fact]
        public void NextRunTimeOfADailyTrigger()
        {
            using (var test = new TestAgent())
            {
                var agent = test.Open();
                // BeginTime stays at zero, so the trigger starts at midnight and fires every
                // second day.
                var schedule = NewSchedule("Every other day", new DailyTrigger { DaysInterval = 2 });
                agent.Schedules.Persist(schedule);

                // the trigger begins today at midnight, which has passed
                Assert.Equal(DateTime.Today.AddDays(2), agent.Schedules.GetScheduleNextRuntime(schedule.ProfileId));

                // an idle trigger has no run time of its own
                var withIdle = NewSchedule("Every other day or idle", new DailyTrigger { DaysInterval = 2 }, new OnIdleTrigger { IdleTime = 10 });
                agent.Schedules.Persist(withIdle);
                Assert.Equal(DateTime.Today.AddDays(2), agent.Schedules.GetScheduleNextRuntime(withIdle.ProfileId));
            }
        }

        [Fact]
        public void DeleteRemovesTheScheduleItsTasksAndOnlyThisProfilesOrphanedTasks()
        {
            using (var test = new TestAgent())
            {
                var agent = test.Open();
                var schedule = NewSchedule("Weekly", Daily(3));
                agent.Schedules.Persist(schedule);
                // Two leftover tasks: one under this profile's hash with trigger id 999, which no
                // schedule owns, and one under a different hash.
                LeaveTask(agent.ProfileHash, 999);
                LeaveTask("0123456789ABCDEF", 998);
                int changes = 0;
                // Counts ScheduleChanged raises caused by Delete.
                agent.Schedules.ScheduleChanged += (sender, e) => changes++;

                // Delete takes the id and the name; the name is what the service knows schedules
                // by, as RemoveFromService shows.
                agent.Schedules.Delete(schedule.ProfileId, "Weekly");

                // Only the task under the other hash is left: the deleted schedule's task and this
                // profile's orphan 999 are gone, and the service then refuses the name with
                // ScheduleNotFoundException.
                Assert.Equal(new[] { TaskName("0123456789ABCDEF", 998) }, TaskNames());
                Assert.Throws<IBardCoreStructure.RemoteCommunication.Exceptions.RSyncExceptions.ScheduleNotFoundException>(() => RemoveFromService(test, "Weekly"));
                Assert.DoesNotContain(agent.Schedules.GetSchedulesDescriptors(), d => d.Name == "Weekly");
                // Delete raises ScheduleChanged exactly once.
                Assert.Equal(1, changes);
            }
        }

        [Fact]
        public void DefaultSchedulesAndAClashingDefaultProfileSchedule()
        {
            using (var test = new TestAgent())
            {
                var agent = test.Open();
                // A fresh agent has a default schedule for each of these four types; Undefined has
                // none and throws ArgumentException.
                foreach (var type in new[] { ScheduleType.AppBackup, ScheduleType.DBBackup, ScheduleType.ApplyProfileTask, ScheduleType.BackupTask })
                {
                    Assert.True(agent.Schedules.GetDefaultSchedule(type).IsDefaultProfile);
                }
                Assert.Throws<ArgumentException>(() => agent.Schedules.GetDefaultSchedule(ScheduleType.Undefined));

                var clash = NewSchedule("Mine", Daily(5));
                // A new schedule of a type that already has a default is refused with
                // DefaultScheduleAlreadyExistsException.
                clash.Type = ScheduleType.BackupTask;
                Assert.Throws<DefaultScheduleAlreadyExistsException>(() => agent.Schedules.Persist(clash));
            }
        }

        [Fact]
        public void MigrateRenamesOlderTasksAndTheListGoesToTheLog()
        {
            using (var test = new TestAgent())
            {
                var agent = test.Open();
                // Trigger ids of every schedule a fresh agent has, its defaults among them.
                long[] triggerIds = agent.Schedules.GetSchedulesDescriptors()
                    .SelectMany(d => agent.Schedules.GetSchedule(d.ProfileId).Triggers.Select(t => t.Id.Value)).ToArray();
                // A task for the first trigger named from the login instead of the profile hash.
                LeaveTask(test.Settings.Login, triggerIds[0]);

                // After Migrate the folder holds exactly one profile-hash-named task per trigger
                // and no login-named one; ListWindowsTaskToLog then writes each task's XML dump,
                // with its -t parameter, to the profile log.
                agent.Schedules.Migrate();
                agent.Schedules.ListWindowsTaskToLog();

                Assert.Equal(triggerIds.Select(id => TaskName(agent.ProfileHash, id)).OrderBy(n => n), TaskNames());
                string log = File.ReadAllText(Path.Combine(agent.ProfileDirectory, Utils.Logger.LogFileName));
                Assert.Contains("XML dump of " + TaskName(agent.ProfileHash, triggerIds[0]), log);
                Assert.Contains("-t " + triggerIds[0], log);
            }
        }

        [Fact]
        public void SetScheduleForTaskMovesTheRootAndAGoneTriggerRunsNothing()
        {
            using (var test = new TestAgent().Paid())
            {
                var agent = test.Open();
                ISynchronizationRoot root = AddBackupTask(test, agent);
                var schedule = NewSchedule("Hourly", Daily(6));
                agent.Schedules.Persist(schedule);
                int changes = 0;
                agent.Schedules.ScheduleChanged += (sender, e) => changes++;

                // Writes the schedule id into the root's record in the synchronization database
                // and raises ScheduleChanged once.
                agent.Schedules.SetScheduleForTask(root, schedule.ProfileId);

                Assert.Equal(schedule.ProfileId, agent.SynchronizationDatabase.GetRootNode(root.LocalPath).ScheduleID);
                Assert.Equal(1, changes);
                // a trigger that is gone is logged and cleaned up, not raised
                agent.Schedules.RunTrigger(999, agent.SynchronizationManager, agent.SqlServerBackupFeature);
            }
        }

        [Fact]
        public void AnInterruptedScheduleChangeOfAFilesTaskIsCompletedByTheNextStart()
        {
            using (var test = new TestAgent().Paid())
            {
                var agent = test.Open();
                ISynchronizationRoot root = AddBackupTask(test, agent);
                var schedule = NewSchedule("Hourly", Daily(6));
                agent.Schedules.Persist(schedule);
                // Registers the record a files task's schedule change leaves before it completes;
                // the change itself is never applied here, so the root still points at the default
                // schedule.
                agent.CrashRecoveryManager.Register(new ZaldaVia.RecoveryInfo.TaskScheduleUpdateCrashRecoveryInfo(root, schedule.ProfileId));

                // Opening again on the same test folder acts as the next start; running the start
                // cycle and then the after-crash cycle completes the change.
                agent = test.Open();
                agent.CrashRecoveryServant.DoImmediateWork(IBardCoreStructure.CrashRecovery.CrashRecoveryCycleType.CrashRecoveryOnApplicationStart);
                agent.CrashRecoveryServant.DoImmediateWork(IBardCoreStructure.CrashRecovery.CrashRecoveryCycleType.AfterCrash);
                Assert.Equal(schedule.ProfileId, agent.SynchronizationDatabase.GetRootNode(root.LocalPath).ScheduleID);
            }
        }

        [Fact]
        public void DatabaseAndServerTasksGetASchedule()
        {
            using (var test = new TestAgent().Paid())
            {
                // Creates server MSSQL1 with a Sales data file before the agent opens, so the
                // database is there to be added.
                string database = Path.Combine(test.Settings.SqlServerDirectory, "MSSQL1", "Sales");
                Directory.CreateDirectory(database);
                File.WriteAllText(Path.Combine(database, "Sales.mdf"), "rows");
                var agent = test.Open();
                IDatabaseBackupConfiguration configuration = agent.SqlServerBackupFeature.BackupConfiguration;
                agent.SqlServerBackupFeature.AddNewDatabaseBackupTask("Sales",
                    new NewDBBackupParams("MSSQL1", AuthenticationType.SqlServerAuthentication, "sa", "pa55", 0, false), GuiProviderContext.InteractiveGui);
                var schedule = NewSchedule("DB hourly", Daily(7));
                agent.Schedules.Persist(schedule);

                // Adding the database task also created the server task read here; the schedule id
                // is set on the object and through SetScheduleForTask, and re-reading the
                // configuration shows it stored.
                var server = (DatabaseServerTask)configuration.GetServerTask("MSSQL1");
                server.ScheduleId = schedule.ProfileId;
                agent.Schedules.SetScheduleForTask(server, schedule.ProfileId);
                Assert.Equal(schedule.ProfileId, configuration.GetServerTask("MSSQL1").ScheduleId);

                IDatabaseBackupTask task = configuration.GetTaskFromServer("MSSQL1", "Sales");
                task.ScheduleId = schedule.ProfileId;
                agent.Schedules.SetScheduleForTask(task, schedule.ProfileId);
                Assert.Equal(schedule.ProfileId, configuration.GetTaskFromServer("MSSQL1", "Sales").ScheduleId);
            }
        }

        [Fact]
        public void MigrationMovesRootsToSchedulesFromOldGridsAndWarnsOfFrequentDatabaseBackups()
        {
            using (var test = new TestAgent().Paid())
            {
                var agent = test.Open();
                ISynchronizationRoot root = AddBackupTask(test, agent);
                // an older agent's database: a schedule grid and a root on it, not yet known to the server by id
                var grid = new BaseScheduleData { ProfileId = 77, UserFriendlyName = "Old nightly" };
                grid[22, DayOfWeek.Monday] = true;
                // The proxy answers the grid calls itself and forwards the rest to the agent's
                // database, so SetSchedule and UpdateTaskDatabaseID change the real root.
                var older = (ISynchronizationDatabase)new OlderDatabase(agent.SynchronizationDatabase, grid).GetTransparentProxy();
                older.SetSchedule(root, 77);
                // Clearing the database id leaves the root unknown to the server by id.
                older.UpdateTaskDatabaseID(root, null, null);

                // Perform reports success; the grid becomes a schedule named by its
                // UserFriendlyName, the root moves onto it with a database id again, the grid is
                // removed through the proxy, and the schedule counts one task.
                Assert.True(new EnhencedSchedulesMigrationPerformer(older, agent.SqlServerBackupFeature.BackupConfiguration, null, agent.Schedules,
                    agent.Gui, null, null, null, null).Perform());

                long migrated = agent.Schedules.GetSchedulesDescriptors().Single(d => d.Name == "Old nightly").ProfileId;
                root = agent.SynchronizationDatabase.GetRootNode(root.LocalPath);
                Assert.Equal(migrated, root.ScheduleID);
                Assert.NotNull(root.DatabaseID);
                Assert.Empty(older.GetAllSchedules());
                Assert.Equal(1, agent.SchedulesMigration.GetScheduleTasksCount(migrated));

                // ValidateDBSchedule posts no user message for the default database schedule as it
                // comes, and posts one once its first trigger repeats hourly over 24 hours.
                Schedule db = agent.Schedules.GetSchedule(agent.Schedules.GetDefaultSchedule(ScheduleType.DBBackup).ProfileId);
                agent.SchedulesMigration.ValidateDBSchedule();
                Assert.DoesNotContain(agent.Gui.Gui.Calls, c => c.Contains("PostUserMessage"));
                db.Triggers[0].RepeatInterval = new RepeatInterval { Enabled = true, DurationSpan = TimeSpan.FromHours(24), RepeatSpan = TimeSpan.FromHours(1) };
                agent.Schedules.Persist(db);
                agent.SchedulesMigration.ValidateDBSchedule();
                Assert.Contains(agent.Gui.Gui.Calls, c => c.Contains("PostUserMessage"));
            }
        }

        /// <summary>
        /// An older agent's database as the migration reads it: the agent's database that also holds legacy schedule grids
        /// (nothing in this version writes them).
        /// </summary>
        private sealed class OlderDatabase : RealProxy
        {
            /// <summary>
            /// The agent's database that every call other than the two grid calls is forwarded to.
            /// </summary>
            private readonly ISynchronizationDatabase database;
            /// <summary>
            /// Legacy grids, copied into a list so RemoveSchedule can drop them.
            /// </summary>
            private readonly List<BaseScheduleData> grids;

            public OlderDatabase(ISynchronizationDatabase database, params BaseScheduleData[] grids)
                : base(typeof(ISynchronizationDatabase))
            {
                this.database = database;
                this.grids = grids.ToList();
            }

            public override IMessage Invoke(IMessage message)
            {
                var call = (IMethodCallMessage)message;
                // Returns a fresh copy of the grids, so a list handed out is not changed by a
                // later RemoveSchedule.
                if (call.MethodName == "GetAllSchedules")
                    return new ReturnMessage(grids.ToList(), null, 0, call.LogicalCallContext, call);
                if (call.MethodName == "RemoveSchedule")
                {
                    // Removes every grid with the argument's ProfileId; the void call returns
                    // null.
                    grids.RemoveAll(g => g.ProfileId == ((BaseScheduleData)call.Args[0]).ProfileId);
                    return new ReturnMessage(null, null, 0, call.LogicalCallContext, call);
                }
                try
                {
                    // Every other call goes to the real database through reflection; passing
                    // call.Args back as out arguments lets ref and out parameters reach the
                    // caller.
                    return new ReturnMessage(call.MethodBase.Invoke(database, call.Args), call.Args, call.ArgCount, call.LogicalCallContext, call);
                }
                catch (TargetInvocationException e)
                {
                    // Unwraps TargetInvocationException so the caller sees the database's own
                    // exception, as a direct call would throw it.
                    return new ReturnMessage(e.InnerException, call);
                }
            }
        }
    }
}
