/*
 * Saves each registered crash-recovery info as its own BinaryFormatter file in a CrashRecovery
 * folder under the profile directory, then reloads and recovers those files on a later run.
 * Register writes the file and returns a handle whose Remove forgets the info and deletes its
 * file. Load reads every .cri file not already known and sets unreadable ones aside. DoRecovery
 * takes the loaded infos whose cycle flags match, runs exclusive ones first, and stops at the
 * first that asks to close the session. infosLock guards the factory, loaded and active
 * collections, while recoveryLock keeps recovery cycles from overlapping.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using IBardCrashRecovery;
using Utils;
using ZaldaVia.RecoveryInfo;

namespace IBardCoreStructure.CrashRecovery
{
    /// <summary>
    /// Keeps the crash recovery infos of risky operations in a folder of the profile directory
    /// (one BinaryFormatter file per info) and recovers what a previous run left behind.
    /// </summary>
    public class CrashRecoveryManager : ICrashRecoveryManager
    {
        public const string RecoveryFolderName = "CrashRecovery";
        /// <summary>
        /// Load matches only this extension. A file set aside goes from "x.cri" to "x.broken", so
        /// later loads no longer read it.
        /// </summary>
        private const string InfoFileExtension = ".cri";
        private const string BrokenFileExtension = ".broken";
        /// <summary>
        /// Start and after-crash flags (1 | 8 = 9), used for info types that carry no
        /// CrashRecoveryCycleAttribute.
        /// </summary>
        private const CrashRecoveryCycleType DefaultCycleTypes =
            CrashRecoveryCycleType.CrashRecoveryOnApplicationStart | CrashRecoveryCycleType.AfterCrash;

        private readonly string recoveryDirectory;
        private readonly IBardRecoveryConfiguration configuration;
        private readonly ILoggedUserContext loggedUserContext;
        private readonly List<ICrashRecoveryFactory> factories = new List<ICrashRecoveryFactory>();
        /// <summary>
        /// Infos read from disk and awaiting recovery, in file creation order; entries leave only
        /// through Forget.
        /// </summary>
        private readonly List<LoadedInfo> loadedInfos = new List<LoadedInfo>();
        /// <summary>
        /// Files registered during this run. Load skips them so that an operation still in progress
        /// is not recovered. Paths are compared ignoring case.
        /// </summary>
        private readonly HashSet<string> activeFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly object infosLock = new object();
        /// <summary>
        /// Held for a whole DoRecovery call. infosLock is held only briefly, so Register and Remove
        /// can run while an info recovers.
        /// </summary>
        private readonly object recoveryLock = new object();
        private readonly ThreadSafeEventWrapper<CrashRecoveryFinishedEventArgs> crashRecoveryFinished =
            new ThreadSafeEventWrapper<CrashRecoveryFinishedEventArgs>();

        /// <param name="profileDirectory">The profile directory; the infos are kept in its CrashRecovery folder.</param>
        /// <param name="configuration">Given to the configurable infos before they recover (may be null when no info needs it).</param>
        /// <param name="loggedUserContext">Where failures are logged.</param>
        public CrashRecoveryManager(string profileDirectory, IBardRecoveryConfiguration configuration, ILoggedUserContext loggedUserContext)
        {
            // Only the directory is checked; configuration and loggedUserContext may be null and
            // are passed on as given.
            if (string.IsNullOrEmpty(profileDirectory))
                throw new ArgumentNullException("profileDirectory");

            recoveryDirectory = Path.Combine(profileDirectory, RecoveryFolderName);
            this.configuration = configuration;
            this.loggedUserContext = loggedUserContext;
        }

        public event EventHandler<CrashRecoveryFinishedEventArgs> CrashRecoveryFinished
        {
            add { crashRecoveryFinished.AddHandler(value); }
            remove { crashRecoveryFinished.RemoveHandler(value); }
        }

        /// <summary>
        /// Registers a factory which initializes the infos of the types it can handle before they recover.
        /// </summary>
        public void AddFactory(ICrashRecoveryFactory factory)
        {
            if (factory == null)
                throw new ArgumentNullException("factory");

            IBardCrashRecoveryFactory ibardFactory = factory as IBardCrashRecoveryFactory;
            // Only a factory with no configuration yet gets the manager's configuration and
            // logger; one that already has a configuration keeps its own logger too.
            if (ibardFactory != null && ibardFactory.Configuration == null)
            {
                ibardFactory.Configuration = configuration;
                ibardFactory.LoggedUserContext = loggedUserContext;
            }
            lock (infosLock)
            {
                // Registration order matters: RecoverOne uses the first factory whose
                // CanHandleType accepts the info's type.
                factories.Add(factory);
            }
        }

        public ICrashRecoveryInfoHandle Register(ICrashRecoveryInfo info)
        {
            if (info == null)
                throw new ArgumentNullException("info");

            // The "N" format gives 32 hex digits without dashes, so each registration gets its own
            // file name.
            string filePath = Path.Combine(recoveryDirectory, Guid.NewGuid().ToString("N") + InfoFileExtension);
            try
            {
                Directory.CreateDirectory(recoveryDirectory);
                // The info is written under a .tmp name and then moved. The file therefore appears
                // under its .cri name only once it is fully written.
                string tempPath = filePath + ".tmp";
                using (FileStream stream = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    new BinaryFormatter().Serialize(stream, info);
                }
                File.Move(tempPath, filePath);
            }
            catch (Exception e)
            {
                // the operation goes on without its crash protection rather than failing
                Logger.WriteException(loggedUserContext, e);
            }
            lock (infosLock)
            {
                // The path is recorded even when the write failed. Forget checks File.Exists
                // before deleting, so removing such a handle still works.
                activeFiles.Add(filePath);
            }
            return new CrashRecoveryInfoHandle(this, filePath);
        }

        public void Load()
        {
            // A profile that never registered anything has no folder, and there is nothing to
            // load.
            if (!Directory.Exists(recoveryDirectory))
                return;

            // Files are visited oldest first by creation time; loadedInfos keeps that order, and
            // DoRecovery keeps it within each group.
            foreach (string filePath in Directory.GetFiles(recoveryDirectory, "*" + InfoFileExtension).OrderBy(File.GetCreationTimeUtc))
            {
                lock (infosLock)
                {
                    // Skipping files of this run and files already loaded lets Load be called
                    // again without duplicating infos. The lock is released before the file is
                    // read.
                    if (activeFiles.Contains(filePath) || loadedInfos.Any(l => string.Equals(l.Handle.FilePath, filePath, StringComparison.OrdinalIgnoreCase)))
                        continue;
                }
                ICrashRecoveryInfo info;
                try
                {
                    using (FileStream stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        // A file that does not hold an ICrashRecoveryInfo fails this cast and is
                        // handled like an unreadable file.
                        info = (ICrashRecoveryInfo)new BinaryFormatter().Deserialize(stream);
                    }
                }
                catch (Exception e)
                {
                    Logger.WriteException(loggedUserContext, e);
                    // Renaming the file keeps the next Load from failing on it again; if the
                    // rename fails, the next Load retries it.
                    SetAside(filePath);
                    continue;
                }
                lock (infosLock)
                {
                    // This handle object is the one Recover receives and the one Forget later
                    // matches by reference.
                    loadedInfos.Add(new LoadedInfo(info, new CrashRecoveryInfoHandle(this, filePath)));
                }
            }
        }

        public void DoRecovery(CrashRecoveryCycleType cycleType)
        {
            lock (recoveryLock)
            {
                List<LoadedInfo> toRecover;
                lock (infosLock)
                {
                    // Example: an info without the attribute has flags 9.
                    // DoRecovery(PeriodicRecovery = 2) gives 9 & 2 = 0, so it is skipped;
                    // DoRecovery(AfterCrash = 8) gives 8, so it recovers.
                    toRecover = loadedInfos.Where(l => (GetCycleTypes(l.Info.GetType()) & cycleType) != 0).ToList();
                }
                // exclusive infos first, each alone: the recovery is sequential
                toRecover = toRecover.Where(l => IsExclusive(l.Info.GetType()))
                    .Concat(toRecover.Where(l => !IsExclusive(l.Info.GetType()))).ToList();

                // The loop works on a copy, so infos removed during the cycle are still in the
                // list and are skipped by the IsRemoved check.
                foreach (LoadedInfo loaded in toRecover)
                {
                    if (loaded.Handle.IsRemoved)
                        continue;
                    // After CLOSE_SESSION the remaining infos stay loaded and on disk, and a later
                    // DoRecovery call picks them up.
                    if (!RecoverOne(loaded))
                        break;
                }
            }
            // Raised outside recoveryLock after every call, including when nothing matched or the
            // loop stopped early.
            crashRecoveryFinished.Raise(this, new CrashRecoveryFinishedEventArgs());
        }

        #region Private

        /// <returns>false when the session has to be closed (the rest of the cycle waits for a later one)</returns>
        private bool RecoverOne(LoadedInfo loaded)
        {
            BehaviourAfterRecovery behaviour;
            try
            {
                // Configuration comes first, then the first matching factory, then Recover, so an
                // info is fully initialized before it runs.
                Configure(loaded.Info);
                ICrashRecoveryFactory factory;
                lock (infosLock)
                {
                    factory = factories.FirstOrDefault(f => f.CanHandleType(loaded.Info.GetType()));
                }
                if (factory != null)
                {
                    factory.Initialize(loaded.Info);
                }
                // Recover may call Remove on the handle itself. Remove acts only once, so the
                // later Remove call does nothing.
                behaviour = loaded.Info.Recover(loaded.Handle);
            }
            catch (Exception e)
            {
                // A failing info is logged and kept loaded with its file, so a later cycle tries
                // it again; returning true lets the rest of the cycle continue.
                Logger.WriteException(loggedUserContext, e);
                return true;
            }

            // The info is not removed, so its file stays and it recovers again in a later cycle.
            if (behaviour == BehaviourAfterRecovery.CLOSE_SESSION)
            {
                return false;
            }
            // Any other result, CONTINUE included, removes the info and deletes its file.
            loaded.Handle.Remove();
            return true;
        }

        private void Configure(ICrashRecoveryInfo info)
        {
            // The two checks are independent; an info of both kinds gets both Initialize calls.
            IBardConfigurableRecoveryInfo configurable = info as IBardConfigurableRecoveryInfo;
            if (configurable != null)
            {
                configurable.Initialize(configuration, loggedUserContext);
            }
            SchedulePersistCrashRecoveryInfo schedulePersist = info as SchedulePersistCrashRecoveryInfo;
            if (schedulePersist != null)
            {
                schedulePersist.Initialize(configuration, loggedUserContext);
            }
        }

        private static CrashRecoveryCycleType GetCycleTypes(Type infoType)
        {
            // Attribute.GetCustomAttribute also finds the attribute on base classes, so a subclass
            // inherits its parent's cycles.
            CrashRecoveryCycleAttribute attribute = (CrashRecoveryCycleAttribute)Attribute.GetCustomAttribute(infoType, typeof(CrashRecoveryCycleAttribute));
            return attribute != null ? attribute.RecoveryCycleTypes : DefaultCycleTypes;
        }

        private static bool IsExclusive(Type infoType)
        {
            return Attribute.IsDefined(infoType, typeof(ExclusiveCrashRecoveryAttribute));
        }

        private void SetAside(string filePath)
        {
            try
            {
                // ChangeExtension replaces only the last extension: "abc.cri" becomes
                // "abc.broken".
                File.Move(filePath, Path.ChangeExtension(filePath, BrokenFileExtension));
            }
            catch (Exception e)
            {
                Logger.WriteException(loggedUserContext, e);
            }
        }

        private void Forget(CrashRecoveryInfoHandle handle)
        {
            lock (infosLock)
            {
                activeFiles.Remove(handle.FilePath);
                // Handles are matched by reference, which is why Load creates exactly one handle
                // per loaded file.
                loadedInfos.RemoveAll(l => l.Handle == handle);
            }
            try
            {
                // The file may never have been written if Register's write failed; the File.Exists
                // check avoids a failing Delete in that case.
                if (File.Exists(handle.FilePath))
                    File.Delete(handle.FilePath);
            }
            catch (Exception e)
            {
                Logger.WriteException(loggedUserContext, e);
            }
        }

        /// <summary>
        /// Pairs a deserialized info with the handle of the file it came from.
        /// </summary>
        private sealed class LoadedInfo
        {
            public LoadedInfo(ICrashRecoveryInfo info, CrashRecoveryInfoHandle handle)
            {
                Info = info;
                Handle = handle;
            }

            public ICrashRecoveryInfo Info { get; private set; }
            public CrashRecoveryInfoHandle Handle { get; private set; }
        }

        /// <summary>
        /// Ties an info to its file path, and its Remove calls back into the manager.
        /// </summary>
        private sealed class CrashRecoveryInfoHandle : ICrashRecoveryInfoHandle
        {
            private readonly CrashRecoveryManager manager;
            private readonly object removeLock = new object();

            public CrashRecoveryInfoHandle(CrashRecoveryManager manager, string filePath)
            {
                this.manager = manager;
                FilePath = filePath;
            }

            public string FilePath { get; private set; }
            public bool IsRemoved { get; private set; }

            public void Remove()
            {
                // Only the first Remove call gets past this check; Forget runs outside removeLock,
                // after IsRemoved is already true.
                lock (removeLock)
                {
                    if (IsRemoved)
                        return;
                    IsRemoved = true;
                }
                manager.Forget(this);
            }
        }

        #endregion
    }
}
