/*
 * Exercises FileSystemHandlesManager over an in-process IBardServer kept in a temporary folder.
 * The constructor logs one user on and wires up two pieces: an RSyncConnector that the tests use
 * to make changes, and a RemoteDataProvider that the manager reads from. Folders are added through
 * the connector, then read back through handles obtained either by internal id path or by visible
 * remote path, and the tests check that both routes reach the same element. Dispose terminates the
 * manager before deleting the server folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CFS.Facades;
using IBardCommon.Paths;
using IBardCoreStructure.FunctionalSubsystems.CachedFileSystem;
using IBardCoreStructure.FunctionalSubsystems.Crypt;
using IBardCoreStructure.FunctionalSubsystems.Exceptions;
using IBardCoreStructure.RemoteCommunication.RSync;
using IBardRemoteActions.Utils;
using IBardService;
using Xunit;

namespace IBard.Core.Tests
{
    public class FileSystemHandlesManagerTests : IDisposable
    {
        private const string Login = "cfs@example.com";
        private const string Sid = "machine-cfs";

        /// <summary>
        /// A GUID per instance keeps server folders apart, and xUnit makes a new instance, and so a
        /// new server and user, for each test.
        /// </summary>
        private readonly string serverDirectory = Path.Combine(Path.GetTempPath(), "ibard-cfs-" + Guid.NewGuid().ToString("N"));
        private readonly IBardServer server;
        private readonly RSyncConnector connector;
        private readonly RemoteDataProvider provider;
        private readonly FileSystemHandlesManager manager;

        public FileSystemHandlesManagerTests()
        {
            server = new IBardServer(serverDirectory);
            server.LogOn(Login, Sid);
            connector = new RSyncConnector(server, Login, Sid);
            provider = new RemoteDataProvider(server, Login, Sid);
            manager = new FileSystemHandlesManager(provider);
        }

        public void Dispose()
        {
            manager.Terminate();
            if (Directory.Exists(serverDirectory))
            {
                Directory.Delete(serverDirectory, true);
            }
        }

        private void AddFolder(long parentId, string name)
        {
            using (IRemoteActionSession session = connector.CreateSingleActionSession())
            {
                // One action per session; the using block disposes the session once the action has
                // been performed.
                session.PerformAction(new ActionsAbstractFactory().CreateAddNewFolderAction(parentId, name, EncryptionType.None));
            }
        }

        [Fact]
        public void HandlesByInternalAndRemotePathAgree()
        {
            // Folder 5 is the user's own top folder, as the asserts below show: its name is the
            // login and it sits directly under the root.
            AddFolder(5, "Docs");

            // An empty InternalPath is the virtual root, with no database id, remote path "/" and
            // folder 5 as its only subfolder.
            using (IFileSystemHandle root = manager.ObtainHandle(new InternalPath()))
            {
                IFileSystemElement rootElement = root.GetElement();
                Assert.True(rootElement.IsVirtualElement);
                Assert.Null(rootElement.DatabaseId);
                Assert.Equal("/", root.GetRemotePath().FullPath);
                Assert.Equal(5UL, root.GetContents().Subdirectories.Single().InternalId);
            }

            using (IFileSystemHandle user = manager.ObtainHandle(new InternalPath(5)))
            using (IFileSystemHandle byName = manager.ObtainHandle(IBardVisualRemotePath.Wrap("/" + Login)))
            {
                // The user folder by id and the same folder reached by remote path "/<login>" must
                // give equal remote and internal paths.
                Assert.Equal(IBardVisualRemotePath.Wrap("/" + Login), user.GetRemotePath());
                Assert.Equal(user.GetInternalPath(), byName.GetInternalPath());
                IFileSystemElement element = user.GetElement();
                Assert.Equal(5L, element.DatabaseId);
                Assert.Equal(Login, element.Name);
                Assert.False(element.IsVirtualElement);
                Assert.True(element.GetDescriptor().IsWritable);

                IDirectory contents = user.GetContents();
                // Looking up "docs" finds the folder created as "Docs", so child names match
                // regardless of case.
                IFileSystemElement docs = contents.GetChildIfExists("docs");
                Assert.IsAssignableFrom<IDirectory>(contents.GetChildIfExists(docs.InternalId));
                // A taken name gets " (2)" added, so "Docs" becomes "Docs (2)"; a free name such
                // as "a.txt" comes back unchanged.
                Assert.Equal("Docs (2)", contents.CreateNewFileName("Docs"));
                Assert.Equal("a.txt", contents.CreateNewFileName("a.txt"));

                // The docs folder is reached once by remote path and once by the user's internal
                // path with the docs id appended, and the two handles must agree both ways.
                using (IFileSystemHandle docsByName = manager.ObtainHandle(IBardVisualRemotePath.Wrap("/" + Login + "/Docs")))
                using (IFileSystemHandle docsById = manager.ObtainHandle(new InternalPath(5).Combine(docs.InternalId)))
                {
                    Assert.Equal(docsById.GetInternalPath(), docsByName.GetInternalPath());
                    Assert.Equal(docsByName.GetRemotePath(), docsById.GetRemotePath());
                    string visited = null;
                    // For a folder, Accept calls only the directory callback, so visited ends up
                    // as the folder's name and never "file".
                    docsById.Accept(new FSEVisitor(file => visited = "file", directory => visited = directory.Name));
                    Assert.Equal("Docs", visited);
                }
            }
        }

        [Fact]
        public void NotifiedChangeReachesListenersAndNewHandles()
        {
            var received = new List<ICacheChangeDescription>();
            // The listener collects every batch of changes the manager reports.
            manager.AddChangeListener(changes => received.AddRange(changes), ListenerWakeupFrequency.InteractiveResponse);
            using (IFileSystemHandle user = manager.ObtainHandle(new InternalPath(5)))
            {
                // This first handle is read and disposed before "New" exists on the server.
                Assert.Null(user.GetContents().GetChildIfExists("New"));
            }

            AddFolder(5, "New");
            // Adding the folder on the server does not reach the manager by itself; this call
            // tells it that the user folder changed. The assert runs straight after it, so the
            // test expects the listener to have been called by then.
            manager.NotifyChangeInNotSharingParent(IBardVisualRemotePath.Wrap("/" + Login));

            // Only the user folder's direct contents are marked as changed, not its whole subtree.
            Assert.Contains(received, change => change.ParentAffected == new InternalPath(5) && !change.WholeSubtreeAffected);
            using (IFileSystemHandle user = manager.ObtainHandle(new InternalPath(5)))
            {
                // A handle obtained after the notice sees the new folder.
                Assert.IsAssignableFrom<IDirectory>(user.GetContents().GetChildIfExists("New"));
            }
        }

        [Fact]
        public void MissingPathsRaiseNotFound()
        {
            // A missing element throws FileSystemElementNotFoundException in three cases: named by
            // remote path, named by an id under a known folder, or given as an unknown top-level
            // id. CheckPath on an existing path returns without throwing.
            Assert.Throws<FileSystemElementNotFoundException>(() => manager.ObtainHandle(IBardVisualRemotePath.Wrap("/" + Login + "/nowhere")));
            Assert.Throws<FileSystemElementNotFoundException>(() => manager.ObtainHandle(new InternalPath(5).Combine(999)));
            Assert.Throws<FileSystemElementNotFoundException>(() => manager.CheckPath(new InternalPath(42)));
            manager.CheckPath(new InternalPath(5));
        }
    }
}
