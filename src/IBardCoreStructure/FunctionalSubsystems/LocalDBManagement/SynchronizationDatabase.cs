/*
 * Public members read and edit a single State object made of lists of root, element and schedule
 * records. Lookups by local or remote path go through two dictionaries built lazily from the
 * element list. Every change ends in Changed, which drops both dictionaries and rewrites the whole
 * file. Data leaves the class only as newly built SynchronizedElement, SynchronizationRoot and
 * ScheduleDescriptor objects or as deep copies of schedules, so callers never hold a stored
 * record. Save writes a .tmp file and moves it into place, and Load falls back to that .tmp file.
 */
using IBardCommon.Paths;
using IBardCoreStructure.DataElements;
using IBardCoreStructure.FunctionalSubsystems.Crypt;
using IBardCoreStructure.FunctionalSubsystems.DatabaseBackup;
using IBardCoreStructure.FunctionalSubsystems.LocalDBManagement.DataElements;
using IBardCoreStructure.FunctionalSubsystems.WorkingCopies;
using IBardCoreStructure.RemoteCommunication;
using IBardCoreStructure.TaskScheduler;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;

namespace IBardCoreStructure.FunctionalSubsystems.LocalDBManagement
{
    /// <summary>
    /// The agent's local state: task roots, the elements recorded under them, ignored elements,
    /// schedules with their triggers and the legacy schedule grids. Kept in one file in the profile
    /// directory (BinaryFormatter of private records), loaded when created and written after every change.
    /// Every member runs under one reentrant lock, the same one GetDatabaseWriteLock hands out.
    /// </summary>
    public class SynchronizationDatabase : ISynchronizationDatabase
    {
        /// <summary>
        /// Name of the state file inside the profile directory; Save first writes this name plus
        /// .tmp beside it.
        /// </summary>
        public const string FileName = "SynchronizationDatabase.dat";

        /// <summary>
        /// Monitor object for every member. Monitor is reentrant, so a thread holding a write lock
        /// from GetDatabaseWriteLock can still call members that lock it again.
        /// </summary>
        private readonly object sync = new object();
        private readonly string filePath;
        /// <summary>
        /// Full path of the profile directory; GetDefaultFilter passes it to each DefaultFilter.
        /// </summary>
        private readonly IBardLocalPath profileDirectory;
        /// <summary>
        /// The whole persisted content; it is assigned only in the constructor, and every member
        /// changes it in place.
        /// </summary>
        private State state;
        /// <summary>
        /// Lazy indexes over state.Elements, built by LocalIndex and RemoteIndex and reset to null
        /// by Changed. Any edit to the element records must end in Changed, or later lookups use
        /// stale keys.
        /// </summary>
        private Dictionary<IBardLocalPath, ElementRecord> localIndex;
        private Dictionary<IBardVisualRemotePath, ElementRecord> remoteIndex;
        /// <summary>
        /// Set by Dispose and checked only by Save, so reads keep working after Dispose while any
        /// change throws ObjectDisposedException when it tries to save.
        /// </summary>
        private bool disposed;

        public SynchronizationDatabase(string profileDirectory)
        {
            // A null or empty directory throws ArgumentNullException.
            if (string.IsNullOrEmpty(profileDirectory))
            {
                throw new ArgumentNullException("profileDirectory");
            }
            // Creates the profile directory when absent, so Load and Save can reach the file in
            // it.
            Directory.CreateDirectory(profileDirectory);
            // Stored as a full path, so DefaultFilter can compare it with the absolute local paths
            // it is given.
            this.profileDirectory = IBardLocalPath.Wrap(Path.GetFullPath(profileDirectory));
            filePath = Path.Combine(profileDirectory, FileName);
            // A missing file that has no .tmp either gives null. A fresh state with the four
            // default schedules is then written at once, so the next start loads those schedules
            // instead of adding them again.
            state = Load();
            if (state == null)
            {
                state = new State();
                AddDefaultSchedules();
                Save();
            }
        }

        #region Lock

        /// <summary>
        /// With wait, this blocks until the monitor is held; the returned lock releases that hold
        /// on Dispose.
        /// </summary>
        public IDatabaseLock GetDatabaseWriteLock(bool wait)
        {
            if (wait)
            {
                Monitor.Enter(sync);
                return new DatabaseLock(this, true);
            }
            // Every member takes the lock itself, so a caller that could not get it at once still works safely.
            return new DatabaseLock(this, Monitor.TryEnter(sync));
        }

        /// <summary>
        /// Holds at most one entry into the monitor. held records whether it was taken, and only
        /// then does Dispose exit. Dispose must run on the thread that took the lock, because
        /// Monitor.Exit from another thread throws SynchronizationLockException.
        /// </summary>
        private sealed class DatabaseLock : IDatabaseLock
        {
            private SynchronizationDatabase database;
            private readonly bool held;

            public DatabaseLock(SynchronizationDatabase database, bool held)
            {
                this.database = database;
                this.held = held;
            }

            public void Dispose()
            {
                // Exchanging to null makes Dispose idempotent: a second call finds null and does
                // not exit the monitor twice.
                SynchronizationDatabase db = Interlocked.Exchange(ref database, null);
                if (db != null && held)
                {
                    Monitor.Exit(db.sync);
                }
            }
        }

        #endregion

        #region Elements

        public IBardLocalPath GetLocalPath(IBardVisualRemotePath remotePath)
        {
            lock (sync)
            {
                ElementRecord element;
                // The remote index holds only non-ignored records, so an ignored element's path is
                // derived from its root below instead.
                if (RemoteIndex.TryGetValue(remotePath, out element))
                {
                    return IBardLocalPath.Wrap(element.LocalPath);
                }
                RootRecord root = FindParentRoot(remotePath);
                if (root == null)
                {
                    throw new ElementNotFoundException("No synchronization root holds " + remotePath);
                }
                // Example: a root with remote /a and local C:\x, asked for an unrecorded /a/b/c,
                // gives the remainder b/c and returns C:\x\b\c.
                return RebaseLocal(IBardLocalPath.Wrap(root.LocalPath), IBardVisualRemotePath.Wrap(root.RemotePath), remotePath);
            }
        }

        public bool IsSynchronized(IBardLocalPath localPath)
        {
            lock (sync)
            {
                // An unknown or null path gives false, like an ignored record.
                ElementRecord element = FindElement(localPath);
                return element != null && !element.Ignored;
            }
        }

        public bool IsSynchronized(IBardVisualRemotePath remotePath)
        {
            lock (sync)
            {
                // The remote index leaves out ignored records, so an ignored element counts as not
                // synchronized here too.
                return RemoteIndex.ContainsKey(remotePath);
            }
        }

        public bool IsIgnored(IBardLocalPath localPath)
        {
            lock (sync)
            {
                ElementRecord element = FindElement(localPath);
                return element != null && element.Ignored;
            }
        }

        public bool FileExistsInDatabase(IBardLocalPath localPath)
        {
            lock (sync)
            {
                // True only for a non-ignored file record; folders and ignored records give false.
                ElementRecord element = FindElement(localPath);
                return element != null && !element.Ignored && !element.IsFolder;
            }
        }

        public bool FileExistsInDatabase(IBardVisualRemotePath remotePath)
        {
            lock (sync)
            {
                // Ignored records are not in the remote index, so this needs no Ignored check.
                ElementRecord element = FindElement(remotePath);
                return element != null && !element.IsFolder;
            }
        }

        public bool FolderExistsInDatabase(IBardVisualRemotePath remotePath)
        {
            lock (sync)
            {
                ElementRecord element = FindElement(remotePath);
                return element != null && element.IsFolder;
            }
        }

        public IRemoteElement GetFileData(IBardLocalPath localPath)
        {
            lock (sync)
            {
                // The cast to the concrete class lets the result be returned as IRemoteElement. A
                // folder record passes too, since SynchronizedFolder derives from
                // SynchronizedElement, and an unrecorded path gives null.
                return (SynchronizedElement)ToElement(FindElement(localPath));
            }
        }

        public ISynchronizedElement GetElementData(IBardLocalPath localPath)
        {
            lock (sync)
            {
                // ToElement builds a new object on each call, so changes to it do not reach the
                // stored record.
                return ToElement(FindElement(localPath));
            }
        }

        public ISynchronizedElement GetElementData(IBardVisualRemotePath remotePath)
        {
            lock (sync)
            {
                return ToElement(FindElement(remotePath));
            }
        }

        public bool TryGetElementData(IBardLocalPath localPath, out ISynchronizedElement element)
        {
            // Takes no lock itself; GetElementData does. A non-null element is the only sign of
            // success.
            element = GetElementData(localPath);
            return element != null;
        }

        public bool TryGetElementData(IBardVisualRemotePath remotePath, out ISynchronizedElement element)
        {
            element = GetElementData(remotePath);
            return element != null;
        }

        public IElementsCache GetAllElementBelowCached(IBardVisualRemotePath remotePath, bool flag)
        {
            lock (sync)
            {
                // The start must be a non-ignored record reachable by its remote path; the subtree
                // below it is then matched by local path.
                ElementRecord top = FindElement(remotePath);
                if (top == null)
                {
                    // An unknown remote path gives an empty cache, not an exception.
                    return new ElementsCache(new ISynchronizedElement[0]);
                }
                IBardLocalPath topLocal = IBardLocalPath.Wrap(top.LocalPath);
                // Ignored records below the start are included. ToList takes the snapshot while
                // the lock is held, so later changes do not show in the cache.
                return new ElementsCache(state.Elements
                    .Where(e => IsSameOrBelow(topLocal, IBardLocalPath.Wrap(e.LocalPath)))
                    .Select(ToElement)
                    .ToList());
            }
        }

        /// <summary>
        /// The recorded elements (ignored ones too) directly inside the folder.
        /// </summary>
        public ICollection<ISynchronizedElement> GetChildElements(IBardLocalPath folderPath)
        {
            lock (sync)
            {
                // Linear scan over every record that compares each record's parent path with
                // folderPath.
                return state.Elements
                    .Where(e => IBardLocalPath.Wrap(e.LocalPath).GetParent() == folderPath)
                    .Select(ToElement)
                    .ToList();
            }
        }

        /// <summary>
        /// Drops the record of an element that no longer exists (and the records below it); a root is not touched.
        /// </summary>
        public void ForgetElement(IBardLocalPath localPath)
        {
            lock (sync)
            {
                // Matches the path itself and every record below it, ignored ones included.
                // Changed runs only when something was removed, so forgetting an unknown path does
                // not write the file.
                if (state.Elements.RemoveAll(e => IsSameOrBelow(localPath, IBardLocalPath.Wrap(e.LocalPath))) > 0)
                {
                    Changed();
                }
            }
        }

        /// <summary>
        /// Records the element as synchronized to remotePath, with lastTransfer as the local modification date
        /// it was transferred with: an ignored element comes back, a known one is updated, and an element a
        /// root holds but that is not recorded yet (a new file) is added.
        /// </summary>
        public void TurnOnSynchronizationOnIgnoredElement(IBardLocalPath localPath, IBardVisualRemotePath remotePath, LastTransferStatus status, DateTime lastTransfer)
        {
            lock (sync)
            {
                // Looked up by local path, so an ignored record is found and reused.
                ElementRecord element = FindElement(localPath);
                if (element == null)
                {
                    // An unrecorded path must lie at or below some root; otherwise
                    // ElementNotFoundException is thrown before anything changes.
                    if (!state.Roots.Any(r => IsSameOrBelow(IBardLocalPath.Wrap(r.LocalPath), localPath)))
                    {
                        throw new ElementNotFoundException("No synchronization root holds " + localPath);
                    }
                    // IsFolder is read from the disk at this moment, so a path that no longer
                    // exists is recorded as a file.
                    element = new ElementRecord { LocalPath = localPath.FullPath, IsFolder = Directory.Exists(localPath.FullPath) };
                    state.Elements.Add(element);
                }
                // Clearing Ignored brings the record back into the remote index once Changed drops
                // the indexes.
                element.Ignored = false;
                element.RemotePath = remotePath.FullPath;
                element.LastTransferStatus = status;
                element.ModificationDate = lastTransfer;
                Changed();
            }
        }

        public void SetMinimalModificationDateForSubtree(IBardVisualRemotePath remotePath, IDatabaseLock dbLock)
        {
            lock (sync)
            {
                // Only non-ignored records at or below remotePath are reset. DateTime.MinValue is
                // the date AddToSynchronizationAsRoot's summary gives to elements not transferred
                // yet. Changed saves even when nothing matched.
                foreach (ElementRecord element in ElementsAtOrBelow(remotePath))
                {
                    element.ModificationDate = DateTime.MinValue;
                }
                Changed();
            }
        }

        public void MoveSynchronizedFiles(IBardVisualRemotePath from, IBardVisualRemotePath to)
        {
            // Rewrites only remote paths; local paths stay as they are.
            UpdateSubtreeRemotePaths(from, to);
        }

        public void RenameUnsynchronizedFiles(IBardVisualRemotePath from, IBardVisualRemotePath to)
        {
            UpdateSubtreeRemotePaths(from, to);
        }

        public void RenameSynchronizedFiles(IBardVisualRemotePath from, IBardVisualRemotePath to, IBardLocalPath newLocalPath)
        {
            lock (sync)
            {
                // The old local base comes from the record at from. When from is not recorded, no
                // local path moves, but remote paths are still rewritten below.
                ElementRecord top = FindElement(from);
                if (top != null)
                {
                    // Captured before the loop, because the loop also rewrites top's own
                    // LocalPath.
                    IBardLocalPath oldLocalPath = IBardLocalPath.Wrap(top.LocalPath);
                    foreach (ElementRecord element in state.Elements)
                    {
                        IBardLocalPath local = IBardLocalPath.Wrap(element.LocalPath);
                        if (IsSameOrBelow(oldLocalPath, local))
                        {
                            // Example: old C:\x\a, new C:\x\b, and a record at C:\x\a\f.txt keeps
                            // the remainder f.txt and becomes C:\x\b\f.txt; the top record itself
                            // becomes C:\x\b.
                            element.LocalPath = RebaseLocal(newLocalPath, oldLocalPath, local).FullPath;
                        }
                    }
                    // Roots lying inside the renamed folder move with it.
                    foreach (RootRecord root in state.Roots)
                    {
                        IBardLocalPath local = IBardLocalPath.Wrap(root.LocalPath);
                        if (IsSameOrBelow(oldLocalPath, local))
                        {
                            root.LocalPath = RebaseLocal(newLocalPath, oldLocalPath, local).FullPath;
                        }
                    }
                }
                // Remote paths are rewritten after the local ones. Both change the same records,
                // and Changed then drops the indexes keyed by the old paths.
                RewriteRemotePaths(from, to);
                Changed();
            }
        }

        public void UpdateSubtreeRemotePaths(IBardVisualRemotePath from, IBardVisualRemotePath to)
        {
            lock (sync)
            {
                RewriteRemotePaths(from, to);
                Changed();
            }
        }

        #endregion

        #region Roots

        public ICollection<ISynchronizationRoot> GetRootElements()
        {
            lock (sync)
            {
                // The returned roots are new objects. Setting DatabaseID or CredentialsId on them
                // does not reach the store; only UpdateTaskDatabaseID and UpdateCredentialsId do.
                return state.Roots.Select(ToRoot).ToList();
            }
        }

        public ISynchronizationRoot GetRootNode(IBardLocalPath localPath)
        {
            lock (sync)
            {
                // Exact match on a root's local path only; null when the path is not itself a
                // root.
                return ToRoot(FindRoot(localPath));
            }
        }

        public bool TryToGetRootNode(IBardVisualRemotePath remotePath, out ISynchronizationRoot root)
        {
            lock (sync)
            {
                // Exact match on a root's own remote target; a path below a target does not match.
                root = ToRoot(state.Roots.FirstOrDefault(r => IBardVisualRemotePath.Wrap(r.RemotePath) == remotePath));
                return root != null;
            }
        }

        public ISynchronizationRoot FindParentRootNode(IBardLocalPath localPath)
        {
            lock (sync)
            {
                RootRecord found = null;
                // Depth is the root path's string length, starting at -1, so any holding root
                // beats none. Example: with roots C:\a and C:\a\b, C:\a\b\f picks C:\a\b, and
                // C:\a\c picks C:\a.
                int depth = -1;
                foreach (RootRecord root in state.Roots)
                {
                    IBardLocalPath rootPath = IBardLocalPath.Wrap(root.LocalPath);
                    if (IsSameOrBelow(rootPath, localPath) && rootPath.FullPath.Length > depth)
                    {
                        found = root;
                        depth = rootPath.FullPath.Length;
                    }
                }
                if (found == null)
                {
                    throw new ElementNotFoundException("No synchronization root holds " + localPath);
                }
                return ToRoot(found);
            }
        }

        public ISynchronizationRoot FindParentRootNode(IBardVisualRemotePath remotePath)
        {
            lock (sync)
            {
                RootRecord found = FindParentRoot(remotePath);
                if (found == null)
                {
                    throw new ElementNotFoundException("No synchronization root holds " + remotePath);
                }
                return ToRoot(found);
            }
        }

        public ICollection<ISynchronizationRoot> GetSynchronizationRootChildren(IBardVisualRemotePath remotePath)
        {
            lock (sync)
            {
                // Roots whose target is remotePath or lies below it; roots above remotePath are
                // not returned.
                return state.Roots
                    .Where(r => IsSameOrBelow(remotePath, IBardVisualRemotePath.Wrap(r.RemotePath)))
                    .Select(ToRoot)
                    .ToList();
            }
        }

        /// <summary>
        /// Records a new task root and every element found below it. The elements get lastTransfer as their
        /// modification date (DateTime.MinValue: not transferred yet). The parameters follow the callers
        /// (ISynchronizationDatabaseSubtreeHandle.Create, TaskManagementFacade's upload strategies).
        /// </summary>
        public void AddToSynchronizationAsRoot(IBardLocalPath localPath, IBardVisualRemotePath remotePath, IFSInfo fsInfo, RemoteFileDescription description, bool forceVSS, LastTransferStatus status, DateTime lastTransfer, long? ancestorId, long? scheduleId, int? saveDataPosition, bool twoWaySync)
        {
            lock (sync)
            {
                // A root already at this local path is dropped first, together with every record
                // at or below the path, so adding again starts from a clean subtree.
                state.Roots.RemoveAll(r => IBardLocalPath.Wrap(r.LocalPath) == localPath);
                state.Elements.RemoveAll(e => IsSameOrBelow(localPath, IBardLocalPath.Wrap(e.LocalPath)));
                // A missing scheduleId is stored as 0, and the filter starts as the default one.
                // Without a description, encryption is the enum default (None) and packages are
                // not compressed. DatabaseId starts equal to ancestorId.
                state.Roots.Add(new RootRecord
                {
                    LocalPath = localPath.FullPath,
                    RemotePath = remotePath.FullPath,
                    TwoWay = twoWaySync,
                    ScheduleId = scheduleId ?? 0,
                    FilterId = DefaultFilter.DefaultId,
                    Encryption = description != null ? description.Encryption : default(EncryptionType),
                    CompressPackages = description != null && description.CompressPackages,
                    UseVss = forceVSS,
                    AncestorId = ancestorId,
                    DatabaseId = ancestorId,
                    SaveDataPosition = saveDataPosition,
                });
                // The root folder itself is recorded as an element too, then the tree below it.
                RecordElements(localPath, remotePath, fsInfo, status, lastTransfer);
                Changed();
            }
        }

        public void RemoveFromSynchronization(IBardLocalPath localPath, IDatabaseLock dbLock)
        {
            lock (sync)
            {
                // Only an exact root match removes a root; any other path goes to Ignore. An
                // unknown path changes nothing but still writes the file.
                RootRecord root = FindRoot(localPath);
                if (root != null)
                {
                    RemoveRoot(root);
                }
                else
                {
                    Ignore(FindElement(localPath));
                }
                Changed();
            }
        }

        public void RemoveFromSynchronization(IBardVisualRemotePath remotePath)
        {
            lock (sync)
            {
                // A root is found by its exact remote target. Otherwise the element is found
                // through the remote index, so an element already ignored is not found again.
                RootRecord root = state.Roots.FirstOrDefault(r => IBardVisualRemotePath.Wrap(r.RemotePath) == remotePath);
                if (root != null)
                {
                    RemoveRoot(root);
                }
                else
                {
                    Ignore(FindElement(remotePath));
                }
                Changed();
            }
        }

        public void UpdateCredentialsId(ISynchronizationRoot root, int? credentialsId, IDatabaseLock dbLock)
        {
            lock (sync)
            {
                // RequireRoot matches by the root's local path and throws before anything changes
                // when it is not recorded.
                RequireRoot(root).CredentialsId = credentialsId;
                Changed();
            }
        }

        public void UpdateTaskDatabaseID(ISynchronizationRoot root, long? databaseId, IDatabaseLock dbLock)
        {
            lock (sync)
            {
                RequireRoot(root).DatabaseId = databaseId;
                // Also set on the passed root, so the caller's object agrees with the store.
                root.DatabaseID = databaseId;
                Changed();
            }
        }

        public void SetFilter(ISynchronizationRoot root, long filterId)
        {
            lock (sync)
            {
                RequireRoot(root).FilterId = filterId;
                Changed();
            }
        }

        public void SetSchedule(ISynchronizationRoot root, long scheduleId)
        {
            lock (sync)
            {
                RequireRoot(root).ScheduleId = scheduleId;
                Changed();
            }
        }

        #endregion

        #region Filters

        public IFilter GetDefaultFilter()
        {
            // A new DefaultFilter bound to this profile directory on each call; no filter is read
            // from the state.
            return new DefaultFilter(profileDirectory);
        }

        public IFilter GetFilter(IDatabaseServerTask serverTask)
        {
            // Returns the same kind of filter as GetDefaultFilter.
            return GetDefaultFilter();
        }

        #endregion

        #region Schedules

        public string GetScheduleName(long scheduleId)
        {
            lock (sync)
            {
                // An unknown id throws DBScheduleNotFoundException from RequireSchedule.
                return RequireSchedule(scheduleId).Name;
            }
        }

        public long GetScheduleIdByTriggerId(long triggerId)
        {
            lock (sync)
            {
                // Searched through each schedule's TriggerIds list, and the first schedule holding
                // the id wins; an unknown id throws DBTriggerNotFoundException.
                ScheduleRecord schedule = state.Schedules.FirstOrDefault(s => s.TriggerIds.Contains(triggerId));
                if (schedule == null)
                {
                    throw new DBTriggerNotFoundException("No trigger " + triggerId);
                }
                return schedule.Id;
            }
        }

        public Schedule GetSchedule(long scheduleId)
        {
            lock (sync)
            {
                // Returns a deep copy; changing it has no effect until it is passed to
                // AddOrUpdateSchedule.
                return ReadSchedule(RequireSchedule(scheduleId));
            }
        }

        public IScheduleDescriptor[] GetSchedulesDescriptors()
        {
            lock (sync)
            {
                // IsDefault is true only for schedules first stored by AddDefaultSchedules, and
                // later updates through StoreSchedule keep it.
                return state.Schedules
                    .Select(s => (IScheduleDescriptor)new ScheduleDescriptor(s.Id, s.Name, s.Type, s.IsDefault))
                    .ToArray();
            }
        }

        /// <summary>
        /// Stores the schedule. A schedule without an id and triggers without ids get new ones
        /// (written back into the given objects); the schedule's ProfileId is its id.
        /// </summary>
        public void AddOrUpdateSchedule(Schedule schedule, IDatabaseLock dbLock)
        {
            lock (sync)
            {
                // Passing false never clears IsDefault on a record that already exists, because
                // the flag is set only when the record is created.
                StoreSchedule(schedule, false);
                Changed();
            }
        }

        public void DeleteSchedule(long scheduleId)
        {
            lock (sync)
            {
                // The triggers go too, since they live inside the schedule's record. An unknown id
                // changes nothing and is not saved.
                if (state.Schedules.RemoveAll(s => s.Id == scheduleId) > 0)
                {
                    Changed();
                }
            }
        }

        public long[] GetTriggerIdsForSchedule(long scheduleId)
        {
            lock (sync)
            {
                ScheduleRecord schedule = state.Schedules.FirstOrDefault(s => s.Id == scheduleId);
                // An unknown schedule gives an empty array rather than an exception.
                return schedule == null ? new long[0] : schedule.TriggerIds.ToArray();
            }
        }

        public Trigger GetTriggerById(long triggerId)
        {
            lock (sync)
            {
                ScheduleRecord record = state.Schedules.FirstOrDefault(s => s.TriggerIds.Contains(triggerId));
                // The trigger is taken from a deserialized copy of its schedule, so it is a copy
                // as well.
                Trigger trigger = record == null ? null : ReadSchedule(record).Triggers.FirstOrDefault(t => t.Id == triggerId);
                if (trigger == null)
                {
                    throw new DBTriggerNotFoundException("No trigger " + triggerId);
                }
                return trigger;
            }
        }

        public bool TriggerExists(long triggerId)
        {
            lock (sync)
            {
                return state.Schedules.Any(s => s.TriggerIds.Contains(triggerId));
            }
        }

        public void DeleteTrigger(long triggerId, IDatabaseLock dbLock)
        {
            lock (sync)
            {
                ScheduleRecord record = state.Schedules.FirstOrDefault(s => s.TriggerIds.Contains(triggerId));
                if (record == null)
                {
                    return;
                }
                // Round-trips through a Schedule copy, so WriteSchedule rewrites the record's
                // TriggerIds and stored Schedule together. An unknown trigger returns without
                // saving.
                Schedule schedule = ReadSchedule(record);
                schedule.Triggers = schedule.Triggers.Where(t => t.Id != triggerId).ToList();
                WriteSchedule(record, schedule);
                Changed();
            }
        }

        public ICollection<BaseScheduleData> GetAllSchedules()
        {
            lock (sync)
            {
                // Returns each entry's Clone() instead of the stored objects.
                return state.LegacySchedules.Select(s => (BaseScheduleData)s.Clone()).ToList();
            }
        }

        public void RemoveSchedule(BaseScheduleData scheduleData)
        {
            lock (sync)
            {
                // Removes every entry sharing the ProfileId, and saves even when none matched.
                state.LegacySchedules.RemoveAll(s => s.ProfileId == scheduleData.ProfileId);
                Changed();
            }
        }

        private void AddDefaultSchedules()
        {
            // Runs only for a new state. Ids follow the call order from a counter starting at 1,
            // so the application backup schedule gets 1, the database schedule 2 unless
            // GetDefaultDBSchedule already gives it an id, the profile schedule 3 and the backup
            // schedule 4. Their daily times are 01:00, 04:00 and 22:00.
            AddDefaultSchedule(ScheduleType.AppBackup, "Default application backup schedule", new TimeSpan(1, 0, 0));
            // The database schedule is Schedule.GetDefaultDBSchedule with only its name changed.
            Schedule dbBackup = Schedule.GetDefaultDBSchedule();
            dbBackup.Name = "Default database backup schedule";
            StoreSchedule(dbBackup, true);
            AddDefaultSchedule(ScheduleType.ApplyProfileTask, "Default profile schedule", new TimeSpan(4, 0, 0));
            AddDefaultSchedule(ScheduleType.BackupTask, "Default backup schedule", new TimeSpan(22, 0, 0));
        }

        private void AddDefaultSchedule(ScheduleType type, string name, TimeSpan beginTime)
        {
            // One daily trigger every day at beginTime, with full database backup options.
            // FirstRunTime is today plus beginTime, so 22:00 gives today at 22:00 even if that
            // time has already passed.
            var trigger = new DailyTrigger
            {
                BeginTime = beginTime,
                DaysInterval = 1,
                FirstRunTime = DateTime.Today + beginTime,
                RepeatInterval = new RepeatInterval(),
                DBBackupOptions = new DBBackupOptions { Type = DBBackupOptions.DBBackupType.Full },
            };
            var schedule = new Schedule { Name = name, Type = type, Triggers = new List<Trigger> { trigger } };
            StoreSchedule(schedule, true);
        }

        private void StoreSchedule(Schedule schedule, bool isDefault)
        {
            // Ids come from counters in State. A caller's id at or above the counter pushes it to
            // id + 1, so later new ids never collide. Example: with NextScheduleId 3, a schedule
            // with id 7 moves the counter to 8, and the next schedule without an id gets 8.
            if (!schedule.Id.HasValue)
            {
                schedule.Id = state.NextScheduleId++;
            }
            else if (schedule.Id.Value >= state.NextScheduleId)
            {
                state.NextScheduleId = schedule.Id.Value + 1;
            }
            // ProfileId always mirrors the schedule id.
            schedule.ProfileId = schedule.Id.Value;
            // Null triggers become an empty list, so WriteSchedule can project trigger ids.
            if (schedule.Triggers == null)
            {
                schedule.Triggers = new List<Trigger>();
            }
            foreach (Trigger trigger in schedule.Triggers)
            {
                if (!trigger.Id.HasValue)
                {
                    // Trigger ids follow the same counter rule as schedule ids, using
                    // NextTriggerId.
                    trigger.Id = state.NextTriggerId++;
                }
                else if (trigger.Id.Value >= state.NextTriggerId)
                {
                    state.NextTriggerId = trigger.Id.Value + 1;
                }
            }
            // An existing record with this id is overwritten; otherwise a new one is created, and
            // only then is isDefault applied.
            ScheduleRecord record = state.Schedules.FirstOrDefault(s => s.Id == schedule.Id.Value);
            if (record == null)
            {
                record = new ScheduleRecord { Id = schedule.Id.Value, IsDefault = isDefault };
                state.Schedules.Add(record);
            }
            WriteSchedule(record, schedule);
        }

        private ScheduleRecord RequireSchedule(long scheduleId)
        {
            ScheduleRecord schedule = state.Schedules.FirstOrDefault(s => s.Id == scheduleId);
            if (schedule == null)
            {
                throw new DBScheduleNotFoundException("No schedule " + scheduleId);
            }
            return schedule;
        }

        // Schedules are kept as copies: what callers hold never changes what is stored.
        private static void WriteSchedule(ScheduleRecord record, Schedule schedule)
        {
            record.Name = schedule.Name;
            record.Type = schedule.Type;
            // TriggerIds lets trigger lookups run without deserializing. Every trigger needs an id
            // here, because Id.Value throws on null; StoreSchedule assigns them, and DeleteTrigger
            // keeps the ids it read.
            record.TriggerIds = schedule.Triggers.Select(t => t.Id.Value).ToList();
            record.Schedule = Copy(schedule);
        }

        private static Schedule ReadSchedule(ScheduleRecord record)
        {
            return Copy(record.Schedule);
        }

        private static T Copy<T>(T value)
        {
            // Deep copy by a BinaryFormatter round trip; the value and everything it references
            // must be [Serializable] or Serialize throws.
            using (var stream = new MemoryStream())
            {
                var formatter = new BinaryFormatter();
                formatter.Serialize(stream, value);
                stream.Position = 0;
                return (T)formatter.Deserialize(stream);
            }
        }

        #endregion

        #region Helpers

        private Dictionary<IBardLocalPath, ElementRecord> LocalIndex
        {
            get
            {
                // Built on first use after each Changed, over all records with ignored ones
                // included; when two records share a local path, the last one wins.
                if (localIndex == null)
                {
                    localIndex = new Dictionary<IBardLocalPath, ElementRecord>();
                    foreach (ElementRecord element in state.Elements)
                    {
                        localIndex[IBardLocalPath.Wrap(element.LocalPath)] = element;
                    }
                }
                return localIndex;
            }
        }

        private Dictionary<IBardVisualRemotePath, ElementRecord> RemoteIndex
        {
            get
            {
                if (remoteIndex == null)
                {
                    remoteIndex = new Dictionary<IBardVisualRemotePath, ElementRecord>();
                    // Ignored records are left out, so every remote lookup sees only synchronized
                    // elements; when two records share a remote path, the last one wins.
                    foreach (ElementRecord element in state.Elements.Where(e => !e.Ignored))
                    {
                        remoteIndex[IBardVisualRemotePath.Wrap(element.RemotePath)] = element;
                    }
                }
                return remoteIndex;
            }
        }

        private ElementRecord FindElement(IBardLocalPath localPath)
        {
            ElementRecord element;
            // A null path gives null instead of the Dictionary's ArgumentNullException.
            return localPath != null && LocalIndex.TryGetValue(localPath, out element) ? element : null;
        }

        private ElementRecord FindElement(IBardVisualRemotePath remotePath)
        {
            ElementRecord element;
            return remotePath != null && RemoteIndex.TryGetValue(remotePath, out element) ? element : null;
        }

        private RootRecord FindRoot(IBardLocalPath localPath)
        {
            return state.Roots.FirstOrDefault(r => IBardLocalPath.Wrap(r.LocalPath) == localPath);
        }

        private RootRecord RequireRoot(ISynchronizationRoot root)
        {
            RootRecord record = FindRoot(root.LocalPath);
            if (record == null)
            {
                throw new ElementNotFoundException("Not a synchronization root: " + root.LocalPath);
            }
            return record;
        }

        private RootRecord FindParentRoot(IBardVisualRemotePath remotePath)
        {
            // Picks the deepest root by the string length of its remote path. Example: with roots
            // /a and /a/b, /a/b/c gives /a/b and /a/x gives /a. Returns null when no root holds
            // the path.
            RootRecord found = null;
            int depth = -1;
            foreach (RootRecord root in state.Roots)
            {
                IBardVisualRemotePath rootPath = IBardVisualRemotePath.Wrap(root.RemotePath);
                if (IsSameOrBelow(rootPath, remotePath) && rootPath.FullPath.Length > depth)
                {
                    found = root;
                    depth = rootPath.FullPath.Length;
                }
            }
            return found;
        }

        private IEnumerable<ElementRecord> ElementsAtOrBelow(IBardVisualRemotePath remotePath)
        {
            // Non-ignored records only, collected into a list while the lock is held.
            return state.Elements.Where(e => !e.Ignored && IsSameOrBelow(remotePath, IBardVisualRemotePath.Wrap(e.RemotePath))).ToList();
        }

        private void RemoveRoot(RootRecord root)
        {
            IBardLocalPath rootPath = IBardLocalPath.Wrap(root.LocalPath);
            state.Roots.Remove(root);
            // Drops every record at or below the root's local path, ignored ones included.
            state.Elements.RemoveAll(e => IsSameOrBelow(rootPath, IBardLocalPath.Wrap(e.LocalPath)));
        }

        // An element taken out of a root's synchronization stays recorded as ignored; what was below it is forgotten.
        private void Ignore(ElementRecord element)
        {
            if (element == null)
            {
                return;
            }
            IBardLocalPath top = IBardLocalPath.Wrap(element.LocalPath);
            // IsAncestorOf rather than IsSameOrBelow, so the element's own record survives to be
            // marked ignored.
            state.Elements.RemoveAll(e => top.IsAncestorOf(IBardLocalPath.Wrap(e.LocalPath)));
            element.Ignored = true;
        }

        private void RecordElements(IBardLocalPath localPath, IBardVisualRemotePath remotePath, IFSInfo info, LastTransferStatus status, DateTime lastTransfer)
        {
            // Depth-first: each node's record is added before its files, and its files before its
            // subfolders. A child's remote path is its parent's remote path plus the local file
            // name, so the remote tree mirrors local names.
            var directory = info as IFSDirectoryInfo;
            // A record is a folder when info is an IFSDirectoryInfo or reports the Directory
            // status; a null info gives a file record.
            state.Elements.Add(new ElementRecord
            {
                LocalPath = localPath.FullPath,
                RemotePath = remotePath.FullPath,
                IsFolder = directory != null || (info != null && info.Status == LocalElementStatus.Directory),
                ModificationDate = lastTransfer,
                LastTransferStatus = status,
            });
            // Only an IFSDirectoryInfo has children to walk; anything else stops here.
            if (directory == null)
            {
                return;
            }
            foreach (IFSInfo file in directory.GetFiles())
            {
                RecordElements(file.LocalPath, remotePath.Combine(file.LocalPath.GetFileName()), file, status, lastTransfer);
            }
            foreach (IFSDirectoryInfo child in directory.GetDirectories())
            {
                RecordElements(child.LocalPath, remotePath.Combine(child.LocalPath.GetFileName()), child, status, lastTransfer);
            }
        }

        private void RewriteRemotePaths(IBardVisualRemotePath from, IBardVisualRemotePath to)
        {
            // Every record is rebased, ignored ones too, along with every root at or below from.
            // The indexes stay stale until the caller's Changed. Example: from /a to /z turns
            // /a/b/c into /z/b/c and /a itself into /z.
            foreach (ElementRecord element in state.Elements)
            {
                IBardVisualRemotePath path = IBardVisualRemotePath.Wrap(element.RemotePath);
                if (IsSameOrBelow(from, path))
                {
                    element.RemotePath = RebaseRemote(to, from, path).FullPath;
                }
            }
            foreach (RootRecord root in state.Roots)
            {
                IBardVisualRemotePath path = IBardVisualRemotePath.Wrap(root.RemotePath);
                if (IsSameOrBelow(from, path))
                {
                    root.RemotePath = RebaseRemote(to, from, path).FullPath;
                }
            }
        }

        private static bool IsSameOrBelow(IBardLocalPath ancestor, IBardLocalPath path)
        {
            // Equality or IsAncestorOf, so what counts as below is up to the path type's own
            // rules.
            return ancestor == path || ancestor.IsAncestorOf(path);
        }

        private static bool IsSameOrBelow(IBardVisualRemotePath ancestor, IBardVisualRemotePath path)
        {
            return ancestor == path || ancestor.IsAncestorOf(path);
        }

        private static IBardVisualRemotePath RebaseRemote(IBardVisualRemotePath newBase, IBardVisualRemotePath oldBase, IBardVisualRemotePath path)
        {
            // path must begin with oldBase, which callers check with IsSameOrBelow first. The
            // remainder is joined to newBase with one slash, and an empty remainder returns
            // newBase itself.
            string rest = path.FullPath.Substring(oldBase.FullPath.Length).Trim('/');
            return rest.Length == 0 ? newBase : IBardVisualRemotePath.Wrap(newBase.FullPath + "/" + rest);
        }

        private static IBardLocalPath RebaseLocal(IBardLocalPath newBase, IBardLocalPath oldBase, IBardLocalPath path)
        {
            // Same rebasing for local paths, joining with the platform directory separator.
            string rest = path.FullPath.Substring(oldBase.FullPath.Length).Trim(Path.DirectorySeparatorChar);
            return rest.Length == 0 ? newBase : IBardLocalPath.Wrap(newBase.FullPath + Path.DirectorySeparatorChar + rest);
        }

        private static IBardLocalPath RebaseLocal(IBardLocalPath localBase, IBardVisualRemotePath remoteBase, IBardVisualRemotePath path)
        {
            // Maps the remote remainder onto a local path one segment at a time. Empty segments
            // are skipped, so /a//b maps like /a/b.
            string rest = path.FullPath.Substring(remoteBase.FullPath.Length).Trim('/');
            IBardLocalPath result = localBase;
            foreach (string part in rest.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
            {
                result = result.Combine(part);
            }
            return result;
        }

        private static ISynchronizedElement ToElement(ElementRecord record)
        {
            if (record == null)
            {
                return null;
            }
            IBardLocalPath local = IBardLocalPath.Wrap(record.LocalPath);
            IBardVisualRemotePath remote = IBardVisualRemotePath.Wrap(record.RemotePath);
            // Ignored records report OutOfSynchronization, and every other record reports
            // Synchronized.
            SynchronizationStatus status = record.Ignored ? SynchronizationStatus.OutOfSynchronization : SynchronizationStatus.Synchronized;
            return record.IsFolder
                ? new SynchronizedFolder(local, remote, status, record.ModificationDate, record.LastTransferStatus)
                : new SynchronizedElement(local, remote, status, record.ModificationDate, record.LastTransferStatus);
        }

        private static ISynchronizationRoot ToRoot(RootRecord record)
        {
            if (record == null)
            {
                return null;
            }
            // Copies the record's values into a new SynchronizationRoot, and a null record gives
            // null.
            return new SynchronizationRoot(IBardLocalPath.Wrap(record.LocalPath), IBardVisualRemotePath.Wrap(record.RemotePath),
                record.TwoWay, record.ScheduleId, record.FilterId, record.DatabaseId, record.CredentialsId);
        }

        private void Changed()
        {
            // The indexes are dropped before saving, so lookups match the in-memory lists even
            // when Save throws.
            localIndex = null;
            remoteIndex = null;
            Save();
        }

        #endregion

        #region File

        private State Load()
        {
            // The .tmp file is used only when the main file is missing. Save deletes the main file
            // before moving .tmp into place, so a stop between those steps leaves only .tmp. When
            // neither file exists, null tells the constructor to start fresh.
            string path = File.Exists(filePath) ? filePath : (File.Exists(filePath + ".tmp") ? filePath + ".tmp" : null);
            if (path == null)
            {
                return null;
            }
            using (var stream = File.OpenRead(path))
            {
                return (State)new BinaryFormatter().Deserialize(stream);
            }
        }

        private void Save()
        {
            if (disposed)
            {
                throw new ObjectDisposedException(GetType().Name);
            }
            // The whole state goes to .tmp first, so an interrupted write never leaves a
            // half-written main file.
            string temp = filePath + ".tmp";
            using (var stream = File.Create(temp))
            {
                new BinaryFormatter().Serialize(stream, state);
            }
            if (File.Exists(filePath))
            {
                File.Delete(filePath);
            }
            File.Move(temp, filePath);
        }

        public void Dispose()
        {
            lock (sync)
            {
                // Only sets the flag: Load and Save open the file per call, so no file stays open
                // to close.
                disposed = true;
            }
        }

        #endregion

        #region Records

        /// <summary>
        /// Everything Save writes. Its fields and their types make up the format BinaryFormatter
        /// reads back, so changing them can make existing files unreadable.
        /// </summary>
        [Serializable]
        private sealed class State
        {
            public List<RootRecord> Roots = new List<RootRecord>();
            public List<ElementRecord> Elements = new List<ElementRecord>();
            public List<ScheduleRecord> Schedules = new List<ScheduleRecord>();
            public List<BaseScheduleData> LegacySchedules = new List<BaseScheduleData>();
            /// <summary>
            /// The next ids to hand out; StoreSchedule keeps them above every stored id.
            /// </summary>
            public long NextScheduleId = 1;
            public long NextTriggerId = 1;
        }

        [Serializable]
        private sealed class RootRecord
        {
            /// <summary>
            /// Paths are stored as strings and wrapped again on each use.
            /// </summary>
            public string LocalPath;
            public string RemotePath;
            public bool TwoWay;
            /// <summary>
            /// 0 when the root was added without a schedule id.
            /// </summary>
            public long ScheduleId;
            public long FilterId;
            public long? DatabaseId;
            public int? CredentialsId;
            public EncryptionType Encryption;
            public bool CompressPackages;
            public bool UseVss;
            public long? AncestorId;
            public int? SaveDataPosition;
        }

        [Serializable]
        private sealed class ElementRecord
        {
            public string LocalPath;
            public string RemotePath;
            public bool IsFolder;
            /// <summary>
            /// Ignored records stay available to local lookups and IsIgnored but are left out of
            /// the remote index.
            /// </summary>
            public bool Ignored;
            /// <summary>
            /// The local modification date stored at transfer; DateTime.MinValue when not
            /// transferred yet or after SetMinimalModificationDateForSubtree.
            /// </summary>
            public DateTime ModificationDate;
            public LastTransferStatus LastTransferStatus;
        }

        [Serializable]
        private sealed class ScheduleRecord
        {
            public long Id;
            public string Name;
            /// <summary>
            /// Name, Type and TriggerIds repeat fields of the stored Schedule for quick queries;
            /// WriteSchedule keeps them in step.
            /// </summary>
            public ScheduleType Type;
            public bool IsDefault;
            public List<long> TriggerIds = new List<long>();
            public Schedule Schedule;
        }

        #endregion
    }
}
