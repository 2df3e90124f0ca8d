/*
 * Tests a CrashRecoveryManager against real files in a throwaway profile folder. One manager
 * registers recovery infos; a fresh manager over the same folder then loads them and runs recovery
 * cycles, and the tests count the .cri files left behind. Every manager comes from NewManager, so
 * all of them share the folder and the dummy factory, and Dispose deletes the folder with
 * everything in it. The second test plugs a FakeScheduler into the configuration so a recovery can
 * fail first and succeed later.
 */
using System;
using System.Collections.Generic;
using System.IO;
using IBardCoreStructure.CrashRecovery;
using IBardCoreStructure.FunctionalSubsystems.DatabaseBackup;
using IBardCoreStructure.FunctionalSubsystems.LocalDBManagement;
using IBardCoreStructure.RemoteCommunication.Exceptions;
using IBardCoreStructure.TaskScheduler;
using IBardCrashRecovery;
using Xunit;
using ZaldaVia.Actions;
using ZaldaVia.RecoveryInfo;

namespace IBard.Core.Tests
{
    public class CrashRecoveryTests : IDisposable
    {
        /// <summary>
        /// A new GUID per instance keeps runs apart, and xUnit makes one instance per test, so each
        /// test starts with no persisted infos.
        /// </summary>
        private readonly string profileDirectory = Path.Combine(Path.GetTempPath(), "ibard-cr-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            if (Directory.Exists(profileDirectory))
                Directory.Delete(profileDirectory, true);
        }

        private int PersistedInfos()
        {
            string folder = Path.Combine(profileDirectory, CrashRecoveryManager.RecoveryFolderName);
            // A recovery folder that does not exist yet counts as zero infos instead of throwing.
            return Directory.Exists(folder) ? Directory.GetFiles(folder, "*.cri").Length : 0;
        }

        // DummyVersionControlRecoveryInfo is internal to the program; its factory is public.
        private static ICrashRecoveryInfo NewDummyVersionControlInfo()
        {
            Type type = typeof(DummyVersionControlRecoveryFactory).Assembly.GetType("ZaldaVia.Actions.DummyVersionControlRecoveryInfo");
            // The true argument lets Activator use a non-public parameterless constructor as well
            // as a public one.
            return (ICrashRecoveryInfo)Activator.CreateInstance(type, true);
        }

        private CrashRecoveryManager NewManager(IScheduler scheduler = null)
        {
            // The scheduler becomes the configuration's SchedulesFacade; the first test passes
            // none, so it is null there.
            var manager = new CrashRecoveryManager(profileDirectory, new IBardRecoveryConfiguration { SchedulesFacade = scheduler }, null);
            manager.AddFactory(new DummyVersionControlRecoveryFactory());
            return manager;
        }

        [Fact]
        public void InfoLeftByAPreviousRunIsRecoveredOnlyInTheCyclesItsAttributeNames()
        {
            NewManager().Register(NewDummyVersionControlInfo());
            // This second info is removed right after it is registered, so of the two only the
            // first should leave a file behind.
            NewManager().Register(NewDummyVersionControlInfo()).Remove();
            Assert.Equal(1, PersistedInfos());

            var restarted = NewManager();
            int finished = 0;
            restarted.CrashRecoveryFinished += (s, e) => finished++;
            restarted.Load();

            // A periodic cycle leaves the file in place; the test expects the dummy info to be
            // recovered only in the application-start cycle.
            restarted.DoRecovery(CrashRecoveryCycleType.PeriodicRecovery);
            Assert.Equal(1, PersistedInfos());

            restarted.DoRecovery(CrashRecoveryCycleType.CrashRecoveryOnApplicationStart);
            Assert.Equal(0, PersistedInfos());
            // The finished event fires once per DoRecovery call, including the periodic cycle that
            // recovered nothing.
            Assert.Equal(2, finished);
        }

        [Fact]
        public void InfoIsKeptOnlyWhenItsRecoverClosesTheSession()
        {
            var scheduler = new FakeScheduler();
            // Registered while no failure is set; the restarted manager below reads it back from
            // disk.
            NewManager(scheduler).Register(new SchedulePersistCrashRecoveryInfo(new Schedule { Name = "nightly" }));

            // a lost connection closes the session: the info stays for a later cycle
            scheduler.Failure = new ConnectionLostException();
            var restarted = NewManager(scheduler);
            restarted.Load();
            // The recovery calls into the scheduler, which throws ConnectionLostException, and the
            // manager keeps the info's file instead of deleting it.
            restarted.DoRecovery(CrashRecoveryCycleType.SessionInit);
            Assert.Equal(1, PersistedInfos());

            // done (CONTINUE): it does not run again at the next start
            scheduler.Failure = null;
            // The same manager runs the cycle again without a new Load, so it still holds the kept
            // info.
            restarted.DoRecovery(CrashRecoveryCycleType.SessionInit);
            Assert.Equal(0, PersistedInfos());
            // Only the successful attempt shows up in Persisted, because a throwing call returns
            // before adding the name.
            Assert.Equal(new[] { "nightly" }, scheduler.Persisted);
        }

        private sealed class FakeScheduler : IScheduler
        {
            public readonly List<string> Persisted = new List<string>();
            public Exception Failure;

            /// <summary>
            /// Both persist paths share one body, so the test sees the same failure or record
            /// whichever one the recovery info calls.
            /// </summary>
            public void Persist(Schedule schedule)
            {
                PersistWithoutRecoveryInfo(schedule);
            }

            public void PersistWithoutRecoveryInfo(Schedule schedule)
            {
                if (Failure != null)
                    throw Failure;
                Persisted.Add(schedule.Name);
            }

            public Schedule GetSchedule(long scheduleId)
            {
                return null;
            }

            public void SetScheduleForTask(ISynchronizationRoot root, long scheduleId, bool createCR)
            {
            }

            public void SetScheduleForTask(IDatabaseBackupTask task, long scheduleId, bool createCR)
            {
            }
        }
    }
}
