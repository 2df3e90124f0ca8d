/*
 * Runs SynchronizationManager end to end against an in-process IBardServer that stores its data
 * under a temp folder. The constructor logs a test user in and builds the remote provider, rsync
 * connector, database, handles manager and transfer factory, plus a manager with no rescan period.
 * Dispose closes the manager first, then the transfers and the database, and deletes the folder.
 * Each test registers roots through AddRoot, which creates the local folder and a matching remote
 * folder, then triggers synchronization. The local tree is compared with the remote tree and with
 * the database, each side flattened into a map from relative path to size.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using IBardCommon.Paths;
using IBardCore;
using MiddleLayerSubsystems;
using IBardCoreStructure;
using IBardCoreStructure.FunctionalSubsystems;
using IBardCoreStructure.FunctionalSubsystems.Crypt;
using IBardCoreStructure.FunctionalSubsystems.LocalDBManagement;
using IBardCoreStructure.FunctionalSubsystems.TransferTasksManagement;
using IBardCoreStructure.HighLevelLogic.BGSynchronizationManagement;
using IBardCoreStructure.HighLevelLogic.GUI;
using IBardCoreStructure.RemoteCommunication;
using IBardCoreStructure.RemoteCommunication.Actions.Upload;
using IBardService;
using Xunit;
using ZaldaVia;
using ZaldaVia.HotTests;
using ZaldaVia.SynchronizationDatabaseWrapper;

namespace IBard.Core.Tests
{
    public class SynchronizationManagerTests : IDisposable
    {
        private const string Login = "tester";
        /// <summary>
        /// One shared limit for every wait; WaitForIdle returns false when it elapses.
        /// </summary>
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(60);

        private readonly string temp;
        private readonly RemoteDataProvider remote;
        private readonly RSyncConnector rsync;
        private readonly ActionsAbstractFactory actions = new ActionsAbstractFactory();
        private readonly SynchronizationDatabase database;
        private readonly SynchronizationDatabaseHandlesManager handles;
        /// <summary>
        /// Built inline with the other fields and disposed after the manager that uses it.
        /// </summary>
        private readonly TransferTasksManager transfers = new TransferTasksManager(null);
        private readonly TransferTasksFactory transfersFactory;
        private readonly SynchronizationManager manager;

        public SynchronizationManagerTests()
        {
            temp = Path.Combine(Path.GetTempPath(), "ibard-sync-" + Guid.NewGuid().ToString("N"));
            var server = new IBardServer(Path.Combine(temp, "server"));
            server.LogOn(Login, "sid-1");
            remote = new RemoteDataProvider(server, Login, "sid-1");
            rsync = new RSyncConnector(server, Login, "sid-1");
            database = new SynchronizationDatabase(Path.Combine(temp, "profile"));
            handles = new SynchronizationDatabaseHandlesManager(database);
            transfersFactory = new TransferTasksFactory(rsync, remote, actions, new StreamDecoratorProviderFactory(new CryptingProperties(), true), handles, null);
            // The shared manager gets a zero rescan period; the watching test builds its own
            // manager with 200 ms.
            manager = NewManager(TimeSpan.Zero);
        }

        public void Dispose()
        {
            // The manager goes first so that nothing it uses is closed while it is still running.
            manager.Dispose();
            transfers.Dispose();
            database.Dispose();
            Directory.Delete(temp, true);
        }

        [Fact]
        public void BackupRootGoesToItsRemoteFolderAndIntoTheDatabaseAndChangesFollow()
        {
            IBardLocalPath root = AddRoot("backup", false);
            // The test relies only on the generated count of 12 files, not on the generator's
            // settings.
            FileHierarchy.GenerateHierarchy(root.FullPath, 3, new BinaryTreeDynamic(2, 2, 10));
            Assert.Equal(12, LocalFiles(root).Count);
            // Before any synchronization the verifier must fail, which shows that it does detect
            // missing entries.
            Assert.ThrowsAny<Exception>(() => VerifyHierarchyInDatabase(root));

            // SynchronizeNow only queues the work, so WaitForIdle must succeed before anything is
            // checked.
            manager.SynchronizeNow(GuiProviderContext.InteractiveGui, root, SyncNowMode.Default);
            Assert.True(manager.WaitForIdle(Timeout));
            VerifyHierarchyInDatabase(root);
            Assert.Equal(LocalFiles(root), RemoteFiles(RemoteRoot("backup")));
            // Takes the first subfolder and expects it to be synchronized with a succeeded last
            // transfer.
            ISynchronizedElement folder = database.GetElementData(IBardLocalPath.Wrap(Directory.GetDirectories(root.FullPath)[0]));
            Assert.Equal(SynchronizationStatus.Synchronized, folder.Status);
            Assert.Equal(LastTransferStatus.Succeeded, ((IRemoteElement)folder).LastTransferStatus);

            IList<string> files = FileHierarchy.GetHierarchy(root.FullPath, true, false);
            FileSystemChanger.ChangeFileRandomly(files[0]);
            // Moves the write time a minute forward, so the modified file differs from its
            // recorded state by timestamp as well as by content.
            File.SetLastWriteTime(files[0], File.GetLastWriteTime(files[0]).AddMinutes(1));
            string added = FileSystemChanger.CreateNewFileRandomly(files[1]);
            FileSystemChanger.DeleteFileRandomly(files[2]);
            // The deleted file's relative path is kept, because the backup must still hold it
            // remotely.
            string deleted = Relative(root, files[2]);

            // No wait follows this call, so the test expects it to finish synchronizing before it
            // returns.
            manager.SynchronizeNowActively(root);
            VerifyHierarchyInDatabase(root);
            Assert.False(database.FileExistsInDatabase(IBardLocalPath.Wrap(files[2])));
            Dictionary<string, long> remoteFiles = RemoteFiles(RemoteRoot("backup"));
            // a backup keeps what was deleted on the disk
            Assert.Equal(LocalFiles(root).Keys.Concat(new[] { deleted }).OrderBy(f => f), remoteFiles.Keys.OrderBy(f => f));
            // Both remote sizes must match the files as they now are on disk, which shows the new
            // content was uploaded.
            Assert.Equal(1034, remoteFiles[Relative(root, files[0])]);
            Assert.Equal(1024, remoteFiles[Relative(root, added)]);
        }

        [Fact]
        public void TwoWayRootBringsDownNewAndNewerRemoteFiles()
        {
            IBardLocalPath root = AddRoot("twoway", true);
            File.WriteAllText(Path.Combine(root.FullPath, "local.txt"), "local");
            // A first pass uploads local.txt, so it is a synchronized file before the remote side
            // changes.
            manager.SynchronizeNowActively(root);
            IRemoteFileData remoteRoot = RemoteRoot("twoway");

            // remote.txt is absent locally and must be downloaded. local.txt is an hour newer
            // remotely and must replace the local copy.
            Upload(remoteRoot.Id, "remote.txt", "from the remote side", DateTime.UtcNow.AddMinutes(-5));
            Upload(remoteRoot.Id, "local.txt", "newer on the remote side", DateTime.UtcNow.AddHours(1));
            // a local file never synchronized is uploaded, not replaced by a newer remote one of its name
            File.WriteAllText(Path.Combine(root.FullPath, "new.txt"), "never synchronized");
            // new.txt exists locally but was never synchronized, so its local content must survive
            // (checked below) even though the remote copy is newer.
            Upload(remoteRoot.Id, "new.txt", "remote", DateTime.UtcNow.AddHours(1));
            long folderId = AddRemoteFolder(remoteRoot.Id, "remote folder");
            Upload(folderId, "inner.txt", "inner", DateTime.UtcNow.AddMinutes(-5));

            // Runs in Schedule mode, where the backup test used Default.
            manager.SynchronizeNow(GuiProviderContext.InteractiveGui, root, SyncNowMode.Schedule);
            Assert.True(manager.WaitForIdle(Timeout));

            Assert.Equal("from the remote side", File.ReadAllText(Path.Combine(root.FullPath, "remote.txt")));
            Assert.Equal("newer on the remote side", File.ReadAllText(Path.Combine(root.FullPath, "local.txt")));
            Assert.Equal("inner", File.ReadAllText(Path.Combine(root.FullPath, "remote folder", "inner.txt")));
            Assert.Equal("never synchronized", File.ReadAllText(Path.Combine(root.FullPath, "new.txt")));
            VerifyHierarchyInDatabase(root);
            // After the pass both sides must hold the same files with the same sizes.
            Assert.Equal(LocalFiles(root), RemoteFiles(remoteRoot));

            // a file deleted on the disk leaves the remote folder too
            File.Delete(Path.Combine(root.FullPath, "remote.txt"));
            // In a two-way root a deletion on disk is carried to the remote side, unlike in the
            // backup root above.
            manager.SynchronizeNowActively(root);
            Assert.False(RemoteFiles(remoteRoot).ContainsKey("remote.txt"));
            Assert.False(File.Exists(Path.Combine(root.FullPath, "remote.txt")));
        }

        [Fact]
        public void WatchedRootIsRescannedAndARootRemovedOnTheRemoteIsDroppedByTheChronServant()
        {
            IBardLocalPath kept = AddRoot("kept", false);
            IBardLocalPath removed = AddRoot("removed", false);
            // A separate manager with a 200 ms rescan period; it is disposed at the end of the
            // block, before the fixture's manager.
            using (SynchronizationManager watching = NewManager(TimeSpan.FromMilliseconds(200)))
            {
                // AddRoot has already put both roots in the database; this call also makes the
                // watching manager track them.
                watching.AddSynchronizationRoot(kept, false, SynchronizationType.FileSystemBackup);
                watching.AddSynchronizationRoot(removed, false, SynchronizationType.FileSystemBackup);
                string file = Path.Combine(kept.FullPath, "later.txt");
                File.WriteAllText(file, "later");
                // Polls every 50 ms until the file reaches the database or the limit passes. No
                // synchronization is requested here, so only the rescan can add the file.
                DateTime end = DateTime.UtcNow + Timeout;
                while (!database.FileExistsInDatabase(IBardLocalPath.Wrap(file)) && DateTime.UtcNow < end)
                {
                    Thread.Sleep(50);
                }
                Assert.True(database.FileExistsInDatabase(IBardLocalPath.Wrap(file)));
                Assert.True(RemoteFiles(RemoteRoot("kept")).ContainsKey("later.txt"));

                using (var session = rsync.CreateSingleActionSession())
                {
                    // Deletes the remote folder of the second root directly through a session,
                    // without going through the manager.
                    session.PerformAction(actions.CreateRemoveAction(new[] { RemoteRoot("removed").Id }));
                }
                // A single Serve must drop the root whose remote folder is gone from both the
                // database and WatchedRoots, and keep the other root.
                new RemovedSynchronizationChronServant(database, remote, watching).Serve();

                Assert.Null(database.GetRootNode(removed));
                Assert.NotNull(database.GetRootNode(kept));
                Assert.Equal(new[] { kept }, watching.WatchedRoots.ToArray());
                Assert.True(watching.WaitForIdle(Timeout));
            }
        }

        private SynchronizationManager NewManager(TimeSpan rescanPeriod)
        {
            // Every manager shares the fixture's database, handles, remote provider and transfers;
            // only the rescan period differs.
            return new SynchronizationManager(database, handles, new SourceAccessManager(), remote, rsync, actions, transfers, transfersFactory, rescanPeriod);
        }

        private IBardLocalPath AddRoot(string name, bool twoWay)
        {
            IBardLocalPath localPath = IBardLocalPath.Wrap(Path.Combine(temp, "source", name));
            Directory.CreateDirectory(localPath.FullPath);
            // Single requires the server root to hold exactly one child, the logged-in user's
            // folder. The new remote folder is created under it, which matches the remote path
            // Login/name stored for the root.
            long userFolderId = remote.GetRootChildren().Single().Id;
            AddRemoteFolder(userFolderId, name);
            using (var connection = new SourceAccessManager().CreateConnection(localPath))
            {
                // No schedule id is given; only the two-way flag comes from the caller.
                database.AddToSynchronizationAsRoot(localPath, IBardVisualRemotePath.Wrap(Login + "/" + name), connection.GetInfo(localPath),
                    new RemoteFileDescription(EncryptionType.None, false, false), false, LastTransferStatus.Cancelled, DateTime.MinValue,
                    null, null, null, twoWay);
            }
            return localPath;
        }

        /// <summary>
        /// The new id arrives through the IdAssigned event while PerformAction runs; if the event
        /// never fires, 0 is returned.
        /// </summary>
        private long AddRemoteFolder(long parentId, string name)
        {
            IAddRemoteAction action = actions.CreateAddNewFolderAction(parentId, name, EncryptionType.None);
            long id = 0;
            action.IdAssigned += (sender, e) => id = e.Id;
            using (var session = rsync.CreateSingleActionSession())
            {
                session.PerformAction(action);
            }
            return id;
        }

        private void Upload(long folderId, string name, string text, DateTime lastWriteTimeUtc)
        {
            using (var content = new MemoryStream(Encoding.UTF8.GetBytes(text)))
            {
                // Sets the remote write time explicitly, so each test decides which side counts as
                // newer.
                rsync.UploadFileContent(folderId, name, content, EncryptionType.None, lastWriteTimeUtc);
            }
        }

        private IRemoteFileData RemoteRoot(string name)
        {
            return new RemoteElementLocator(remote).Find(IBardVisualRemotePath.Wrap(Login + "/" + name));
        }

        private void VerifyHierarchyInDatabase(IBardLocalPath root)
        {
            // HierarchyVerifier is resolved by reflection from the manager's assembly; passing
            // true makes GetType throw if the type is absent.
            MethodInfo verify = typeof(SynchronizationManager).Assembly.GetType("HierarchyVerifier", true)
                .GetMethod("VerifyHierarchyInDatabase", BindingFlags.Public | BindingFlags.Static);
            try
            {
                verify.Invoke(null, new object[] { root, database });
            }
            catch (TargetInvocationException ex)
            {
                // Unwraps the reflection wrapper, so the test failure shows the verifier's own
                // message.
                throw new Xunit.Sdk.XunitException("HierarchyVerifier: " + ex.InnerException.Message);
            }
        }

        private static string Relative(IBardLocalPath root, string file)
        {
            // Cuts the root and the separator that follows it, and uses '/' so the keys match the
            // remote ones. For example, root C:\t\backup and file C:\t\backup\d\f.txt give
            // "d/f.txt".
            return file.Substring(root.FullPath.Length + 1).Replace(Path.DirectorySeparatorChar, '/');
        }

        // relative path ('/' separated) -> size
        private static Dictionary<string, long> LocalFiles(IBardLocalPath root)
        {
            return FileHierarchy.GetHierarchy(root.FullPath, true, false).ToDictionary(f => Relative(root, f), f => new FileInfo(f).Length);
        }

        private Dictionary<string, long> RemoteFiles(IRemoteFileData folder)
        {
            var result = new Dictionary<string, long>();
            CollectRemoteFiles(folder.Id, "", result);
            return result;
        }

        /// <summary>
        /// Recurses into folders by extending the prefix with the folder name and '/'. Files are
        /// added with their size, and Add throws if a key repeats.
        /// </summary>
        private void CollectRemoteFiles(long folderId, string prefix, Dictionary<string, long> result)
        {
            foreach (IRemoteFileData child in remote.GetChildren(folderId))
            {
                if (child.IsFolder)
                {
                    CollectRemoteFiles(child.Id, prefix + child.Name + "/", result);
                }
                else
                {
                    result.Add(prefix + child.Name, child.Size);
                }
            }
        }
    }
}
