/*
 * Exercises SynchronizationDatabase against a throwaway profile folder. Each test instance creates
 * a temp directory holding a small source tree, which Dispose deletes recursively. AddRoot
 * registers a local folder as a synchronization root, using file info read through a
 * SourceAccessManager connection. The tests check four things: roots, elements and ignore marks
 * survive reopening the database; root lookup prefers the deepest enclosing root; moves and
 * renames rewrite the paths below; and schedules and their triggers get ids together and are
 * deleted together.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using IBardCommon.Paths;
using IBardCoreStructure.FunctionalSubsystems;
using IBardCoreStructure.FunctionalSubsystems.Crypt;
using IBardCoreStructure.FunctionalSubsystems.LocalDBManagement;
using IBardCoreStructure.RemoteCommunication;
using IBardCoreStructure.TaskScheduler;
using Xunit;

namespace IBard.Core.Tests
{
    /// <summary>
    /// xUnit creates a new instance for every test, so the constructor and Dispose bracket each
    /// test with its own directory.
    /// </summary>
    public class SynchronizationDatabaseTests : IDisposable
    {
        private readonly string temp;
        private readonly string profile;
        private readonly string source;

        public SynchronizationDatabaseTests()
        {
            // The GUID suffix keeps repeated or parallel runs from sharing a profile.
            temp = Path.Combine(Path.GetTempPath(), "ibard-db-" + Guid.NewGuid().ToString("N"));
            profile = Path.Combine(temp, "profile");
            source = Path.Combine(temp, "source");
            // Builds the tree a.txt, docs/b.txt and docs/sub/c.txt that every test starts from.
            Directory.CreateDirectory(Path.Combine(source, "docs", "sub"));
            File.WriteAllText(Path.Combine(source, "a.txt"), "a");
            File.WriteAllText(Path.Combine(source, "docs", "b.txt"), "b");
            File.WriteAllText(Path.Combine(source, "docs", "sub", "c.txt"), "c");
        }

        public void Dispose()
        {
            Directory.Delete(temp, true);
        }

        private static IBardVisualRemotePath R(string path)
        {
            return IBardVisualRemotePath.Wrap(path);
        }

        /// <summary>
        /// Joins the parts under source; called with no parts it returns source itself, which
        /// serves as the root in most tests.
        /// </summary>
        private IBardLocalPath L(params string[] parts)
        {
            return IBardLocalPath.Wrap(Path.Combine(new[] { source }.Concat(parts).ToArray()));
        }

        /// <summary>
        /// Only the schedule id (7 by default) and the two-way flag vary between callers. The
        /// encryption setting, the Cancelled last-transfer status and DateTime.MinValue are fixed
        /// test values. The connection exists only to read the root's current file info and is
        /// disposed after the call.
        /// </summary>
        private void AddRoot(SynchronizationDatabase db, IBardLocalPath localPath, IBardVisualRemotePath remotePath, long? scheduleId = 7, bool twoWay = false)
        {
            using (var connection = new SourceAccessManager().CreateConnection(localPath))
            {
                db.AddToSynchronizationAsRoot(localPath, remotePath, connection.GetInfo(localPath), new RemoteFileDescription(EncryptionType.UseProfileSettings, false, false),
                    false, LastTransferStatus.Cancelled, DateTime.MinValue, null, scheduleId, null, twoWay);
            }
        }

        [Fact]
        public void RootAndElementsSurviveReload()
        {
            using (var db = new SynchronizationDatabase(profile))
            {
                // This database is disposed before the second one opens, so every assertion below
                // reads state that was written to the profile.
                AddRoot(db, L(), R("/Backup/source"), 7, true);
                db.UpdateCredentialsId(db.GetRootNode(L()), 3, null);
                db.RemoveFromSynchronization(L("docs", "sub"), null);
                // new.txt is created after the root was added, so it has to be switched on
                // explicitly with its own remote path and modification date.
                File.WriteAllText(L("new.txt").FullPath, "new");
                db.TurnOnSynchronizationOnIgnoredElement(L("new.txt"), R("/Backup/source/new.txt"), LastTransferStatus.Cancelled, new DateTime(2020, 1, 2));
            }

            using (var db = new SynchronizationDatabase(profile))
            {
                // Single fails unless the reload yields exactly one root.
                var root = db.GetRootElements().Single();
                Assert.Equal(L(), root.LocalPath);
                Assert.Equal(R("/Backup/source"), root.TargetRemotePath);
                Assert.True(root.TwoWaySync);
                Assert.Equal(7, root.ScheduleID);
                Assert.Equal(3, root.CredentialsId);

                ISynchronizedElement element;
                // A remote path must resolve to the element's local path, both through
                // TryGetElementData and through GetLocalPath.
                Assert.True(db.TryGetElementData(R("/Backup/source/docs/b.txt"), out element));
                Assert.Equal(L("docs", "b.txt"), element.LocalPath);
                Assert.True(db.FileExistsInDatabase(L("a.txt")));
                Assert.True(db.FolderExistsInDatabase(R("/Backup/source/docs")));
                Assert.Equal(L("docs", "b.txt"), db.GetLocalPath(R("/Backup/source/docs/b.txt")));
                Assert.Equal(new DateTime(2020, 1, 2), db.GetElementData(L("new.txt")).ModificationDate);
                Assert.True(db.IsIgnored(L("docs", "sub")));
                Assert.False(db.IsSynchronized(L("docs", "sub", "c.txt")));
            }
        }

        [Fact]
        public void FindParentRootNodePicksTheDeepestRoot()
        {
            using (var db = new SynchronizationDatabase(profile))
            {
                // Nested roots: source maps to /Backup/source, and its docs folder maps separately
                // to /Other/docs.
                AddRoot(db, L(), R("/Backup/source"));
                AddRoot(db, L("docs"), R("/Other/docs"));

                // c.txt lies under both roots, and the deeper docs root must be returned.
                Assert.Equal(L("docs"), db.FindParentRootNode(L("docs", "sub", "c.txt")).LocalPath);
                Assert.Equal(L(), db.FindParentRootNode(L("a.txt")).LocalPath);
                // Lookup by remote path uses the remote side, so /Other/docs/b.txt resolves to the
                // docs root.
                Assert.Equal(L("docs"), db.FindParentRootNode(R("/Other/docs/b.txt")).LocalPath);
                // temp is the parent of source and so lies above every root; like a remote path
                // under no root, it must raise ElementNotFoundException.
                Assert.Throws<ElementNotFoundException>(() => db.FindParentRootNode(IBardLocalPath.Wrap(temp)));
                Assert.Throws<ElementNotFoundException>(() => db.FindParentRootNode(R("/Elsewhere/x")));
            }
        }

        [Fact]
        public void MoveAndRenameRewriteThePathsBelow()
        {
            using (var db = new SynchronizationDatabase(profile))
            {
                AddRoot(db, L(), R("/Backup/source"));

                // Moving the remote folder docs to moved rewrites the remote paths of everything
                // below it and keeps the local paths; the old remote path is no longer
                // synchronized.
                db.MoveSynchronizedFiles(R("/Backup/source/docs"), R("/Backup/source/moved"));
                Assert.Equal(L("docs", "sub", "c.txt"), db.GetElementData(R("/Backup/source/moved/sub/c.txt")).LocalPath);
                Assert.False(db.IsSynchronized(R("/Backup/source/docs/b.txt")));

                IBardLocalPath renamed = L("renamed");
                // A rename also takes a new local path, so both sides change for descendants. For
                // example, c.txt becomes renamed/sub/c.txt locally and renamed/sub/c.txt remotely,
                // and local docs/b.txt is no longer synchronized.
                db.RenameSynchronizedFiles(R("/Backup/source/moved"), R("/Backup/source/renamed"), renamed);
                Assert.Equal(renamed.Combine("sub").Combine("c.txt"), db.GetElementData(R("/Backup/source/renamed/sub/c.txt")).LocalPath);
                Assert.False(db.IsSynchronized(L("docs", "b.txt")));

                // Replacing the top prefix /Backup with /Archive rewrites the root's target and
                // every element below it.
                db.UpdateSubtreeRemotePaths(R("/Backup"), R("/Archive"));
                Assert.Equal(R("/Archive/source"), db.GetRootNode(L()).TargetRemotePath);
                Assert.True(db.IsSynchronized(R("/Archive/source/a.txt")));
            }
        }

        [Fact]
        public void SchedulesAndTriggersGetIdsAndAreFoundByTriggerId()
        {
            using (var db = new SynchronizationDatabase(profile))
            {
                // A new database already holds exactly one schedule of type Database.
                Assert.Single(db.GetSchedulesDescriptors(), d => d.Type == ScheduleType.Database);
                var schedule = new Schedule
                {
                    Name = "Nightly",
                    Type = ScheduleType.AppBackup,
                    Triggers = new List<Trigger>
                    {
                        new DailyTrigger { BeginTime = new TimeSpan(23, 0, 0), DaysInterval = 2, RepeatInterval = new RepeatInterval() },
                        new OnIdleTrigger { IdleTime = 15, RepeatInterval = new RepeatInterval() },
                    },
                };
                // Writes while holding an explicit write lock; the deletion test passes null
                // instead, so the call accepts either.
                using (var dbLock = db.GetDatabaseWriteLock(true))
                {
                    db.AddOrUpdateSchedule(schedule, dbLock);
                }

                // AddOrUpdateSchedule writes the new ids back into the schedule and into each
                // trigger object passed in.
                Assert.True(schedule.Id.HasValue);
                long idleId = schedule.Triggers[1].Id.Value;
                Assert.NotEqual(schedule.Triggers[0].Id, schedule.Triggers[1].Id);
                // A trigger id maps back to the schedule that owns it.
                Assert.Equal(schedule.Id.Value, db.GetScheduleIdByTriggerId(idleId));
                // Reading a trigger back yields its concrete type with its fields intact.
                Assert.Equal(15, ((OnIdleTrigger)db.GetTriggerById(idleId)).IdleTime);
                Assert.Equal(2, ((DailyTrigger)db.GetSchedule(schedule.Id.Value).Triggers[0]).DaysInterval);
                Assert.Equal("Nightly", db.GetScheduleName(schedule.Id.Value));
                // An id 100 above the last trigger is assumed unused in this new database, so
                // looking it up throws DBTriggerNotFoundException.
                Assert.Throws<DBTriggerNotFoundException>(() => db.GetTriggerById(idleId + 100));
            }
        }

        [Fact]
        public void DeletingAScheduleLeavesNoTrigger()
        {
            using (var db = new SynchronizationDatabase(profile))
            {
                var schedule = new Schedule { Name = "Weekly", Type = ScheduleType.AppBackup, Triggers = new List<Trigger> { new OnIdleTrigger { IdleTime = 5 } } };
                // Passes null for the lock, so no write lock is held around the call.
                db.AddOrUpdateSchedule(schedule, null);
                long triggerId = schedule.Triggers[0].Id.Value;

                // Deleting the schedule must remove its triggers too: TriggerExists is false, the
                // trigger list is empty and GetSchedule throws.
                db.DeleteSchedule(schedule.Id.Value);

                Assert.False(db.TriggerExists(triggerId));
                Assert.Empty(db.GetTriggerIdsForSchedule(schedule.Id.Value));
                Assert.Throws<DBScheduleNotFoundException>(() => db.GetSchedule(schedule.Id.Value));
            }
        }
    }
}
