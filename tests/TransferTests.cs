using System;
using System.IO;
using System.Linq;
using System.Text;
using IBardCommon.Paths;
using IBardCommon.Paths.LocalPaths;
using IBardCore;
using IBardCoreStructure.FunctionalSubsystems;
using IBardCoreStructure.FunctionalSubsystems.Crypt;
using IBardCoreStructure.FunctionalSubsystems.LocalDBManagement;
using IBardCoreStructure.FunctionalSubsystems.TransferTasksManagement;
using IBardCoreStructure.FunctionalSubsystems.WorkingCopies;
using IBardCoreStructure.HighLevelLogic.GUI;
using IBardCoreStructure.RemoteCommunication;
using IBardCoreStructure.RemoteCommunication.RSync;
using IBardGui;
using IBardRemoteActions.Utils;
using IBardService;
using MiddleLayerSubsystems;
using Xunit;
using ZaldaVia;
using ZaldaVia.SynchronizationDatabaseWrapper;

namespace IBard.Core.Tests
{
    /// <summary>
    /// Transfers between real local folders and the service stand-in, through the transfer classes themselves.
    /// </summary>
    public class TransferTests : IDisposable
    {
        private const string Login = "transfer@example.com";
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(30);

        private readonly string temp;
        private readonly string source;
        private readonly IBardServer server;
        private readonly RSyncConnector connector;
        private readonly RemoteDataProvider remote;
        private readonly ConsoleGuiDispatcher gui = new ConsoleGuiDispatcher();
        /// <summary>
        /// One manager per test instance, disposed in Dispose.
        /// </summary>
        private readonly TransferTasksManager manager = new TransferTasksManager(null);
        private readonly TransferTasksFactory factory;
        /// <summary>
        /// The remote home folder of Login; all uploads go directly under it.
        /// </summary>
        private readonly IBardVisualRemotePath userFolder = IBardVisualRemotePath.Wrap("/" + Login);

        public TransferTests()
        {
            temp = Path.Combine(Path.GetTempPath(), "ibard-transfer-" + Guid.NewGuid().ToString("N"));
            source = Path.Combine(temp, "source");
            Directory.CreateDirectory(source);
            File.WriteAllText(Path.Combine(source, "a.txt"), "alpha");

            server = new IBardServer(Path.Combine(temp, "server"));
            // The paid plan is set before LogOn, and the connector and remote provider use the
            // same login and SID.
            server.SetPaidPlanForTests(Login);
            server.LogOn(Login, "S-1-5-21-1");
            connector = new RSyncConnector(server, Login, "S-1-5-21-1");
            remote = new RemoteDataProvider(server, Login, "S-1-5-21-1");
            // These properties are what the factory uses for uploads with
            // EncryptionType.UseProfileSettings and for decrypting on download.
            var crypting = CryptingProperties.FromSecret("profile secret", Login);
            var handles = new SynchronizationDatabaseHandlesManager(new SynchronizationDatabase(Path.Combine(temp, "profile")));
            factory = new TransferTasksFactory(connector, remote, new ActionsAbstractFactory(), new StreamDecoratorProviderFactory(crypting, true), handles, null);
        }

        public void Dispose()
        {
            // The manager is disposed before the temporary folders are deleted.
            manager.Dispose();
            Directory.Delete(temp, true);
        }

        /// <summary>Queues the upload of a local file as UserActionsFacade.CopyToCymeVel does and waits for it.</summary>
        private IUploadTransferTask Upload(string localPath, IBardVisualRemotePath remoteParent, EncryptionType encryption = EncryptionType.None)
        {
            // The connection and the upload token live only until the task has finished, since the
            // wait is inside the using block.
            using (ISourceConnection connection = new SourceAccessManager().CreateConnection(IBardLocalPath.Wrap(localPath)))
            using (ITransferToken token = manager.GetUploadToken())
            {
                ITransferGroup group = new UploadTasksStatistics().CreateTransferGroup(connection, GuiProviderContext.InteractiveGui);
                IFSInfo info = connection.GetInfo(IBardLocalPath.Wrap(localPath));
                var task = factory.CreateUploadTask(info.LocalPath, info, remoteParent, info.LocalPath.GetFileName(), TransferAction.Upload,
                    AddItemEffect.CopyItem, new UploadOverwriteDecisionProvider(gui), new RemoteFileDescription(encryption, false, false), false, token, 0, group, DateTime.Now);
                manager.AddToQueue(task);
                Assert.True(manager.WaitForIdle(Wait));
                return task;
            }
        }

        private ITransferTask Download(IBardVisualRemotePath remotePath, string localPath, bool overwriteWithoutAsking = false)
        {
            IDownloadTransferTask task = factory.CreateDownloadTask(remotePath, IBardLocalPath.Wrap(localPath),
                new DownloadOverwriteDecisionProvider(gui, overwriteWithoutAsking), TransferAction.Download, 0, GuiProviderContext.InteractiveGui);
            // Each download must raise SynchronizationLockAcquired exactly once, even when it ends
            // cancelled.
            int locks = 0;
            task.SynchronizationLockAcquired += (sender, e) => locks++;
            manager.AddToQueue(task);
            Assert.True(manager.WaitForIdle(Wait));
            Assert.Equal(1, locks);
            return task;
        }

        private byte[] StoredBytes(IBardVisualRemotePath path)
        {
            // Reads the content as stored on the server through the connector; the encryption test
            // uses it to confirm the stored bytes are not plain text.
            long id = new RemoteElementLocator(remote).Find(path).Id;
            using (Stream stored = connector.DownloadFileContent(id, null))
            using (var copy = new MemoryStream())
            {
                stored.CopyTo(copy);
                return copy.ToArray();
            }
        }

        [Fact]
        public void PreviousVersionAndEncryptedElementKeepTheirOwnBytes()
        {
            long folderId = new RemoteElementLocator(remote).Find(userFolder).Id;
            using (IRemoteActionSession session = connector.CreateSingleActionSession())
            {
                // Version control is turned on for the user folder, so the second upload keeps the
                // first content as a version.
                session.PerformAction(new ActionsAbstractFactory().CreateTurnOnVersionCtrlAction(folderId));
            }
            string file = Path.Combine(source, "a.txt");
            Upload(file, userFolder);
            File.WriteAllText(file, "alpha, second version");
            Upload(file, userFolder);
            // The second upload meets an existing a.txt and asks through the GUI.
            Assert.Contains(gui.Gui.Calls, c => c.Contains("already exists"));
            IBardVisualRemotePath remoteFile = userFolder.Combine("a.txt");
            // Exactly one previous version is expected after two uploads; its content is the first
            // one, alpha.
            IRemoteFileVersionData version = remote.GetFileVersions(new RemoteElementLocator(remote).Find(remoteFile).Id).Single();
            string previous = Path.Combine(temp, "previous.txt");
            ITransferTask task = factory.CreateDownloadPreviousVersionTask(version, remoteFile, IBardLocalPath.Wrap(previous),
                new DownloadOverwriteDecisionProvider(gui, false), 0, GuiProviderContext.InteractiveGui);
            Assert.True(manager.ExecuteTaskImmediately(task).WaitForCompletion(Wait));
            Assert.Equal("alpha", File.ReadAllText(previous));
            Assert.Equal("alpha, second version", File.ReadAllText(Download(remoteFile, Path.Combine(temp, "current.txt")).LocalPath.FullPath));

            string secret = Path.Combine(temp, "secret.txt");
            // 500 repeats of a 22-character phrase give 11,000 characters, enough for any plain
            // text to show up if stored unencrypted.
            string clear = string.Concat(Enumerable.Repeat("top secret plain text ", 500));
            File.WriteAllText(secret, clear);
            Assert.Equal(TransferStatus.Completed, Upload(secret, userFolder, EncryptionType.UseProfileSettings).Status);
            byte[] stored = StoredBytes(userFolder.Combine("secret.txt"));
            Assert.DoesNotContain("top secret", Encoding.UTF8.GetString(stored));
            // Every file under the server folder is searched, not just the element's stored
            // content.
            foreach (string serverFile in Directory.GetFiles(server.ServerDirectory, "*", SearchOption.AllDirectories))
            {
                Assert.DoesNotContain("top secret", File.ReadAllText(serverFile));
            }
            Assert.Equal(clear, File.ReadAllText(Download(userFolder.Combine("secret.txt"), Path.Combine(temp, "secret-back.txt")).LocalPath.FullPath));

            // This factory has empty CryptingProperties and no handles manager, so it cannot
            // decrypt the file; the download must fail with EncryptionKeyNotFound.
            var keyless = new TransferTasksFactory(connector, remote, new ActionsAbstractFactory(), new StreamDecoratorProviderFactory(new CryptingProperties(), true), null, null);
            ITransferTask withoutKey = keyless.CreateDownloadTask(userFolder.Combine("secret.txt"), IBardLocalPath.Wrap(Path.Combine(temp, "nokey.txt")),
                new DownloadOverwriteDecisionProvider(gui, true), TransferAction.Download, 0, GuiProviderContext.InteractiveGui);
            manager.AddToQueue(withoutKey);
            Assert.True(manager.WaitForIdle(Wait));
            Assert.Equal(TransferStatus.Failed, withoutKey.Status);
            Assert.IsType<IBardCoreStructure.RemoteCommunication.Exceptions.CryptoExceptions.EncryptionKeyNotFound>(((TransferTask)withoutKey).Error);
        }

        [Fact]
        public void ExistingLocalTargetIsOverwrittenOnlyWhenTheProviderSaysSo()
        {
            Upload(Path.Combine(source, "a.txt"), userFolder);
            IBardVisualRemotePath remoteFile = userFolder.Combine("a.txt");
            string target = Path.Combine(temp, "target.txt");
            File.WriteAllText(target, "local");

            // Declining the overwrite cancels the download and leaves the local file as it was.
            gui.Gui.YesNoAnswer = YesNoDialogResult.No;
            Assert.Equal(TransferStatus.Cancelled, Download(remoteFile, target).Status);
            Assert.Equal("local", File.ReadAllText(target));

            // overwriteWithoutAsking replaces the file without a dialog.
            Assert.Equal(TransferStatus.Completed, Download(remoteFile, target, true).Status);
            Assert.Equal("alpha", File.ReadAllText(target));

            File.WriteAllText(target, "local again");
            gui.Gui.YesNoAnswer = YesNoDialogResult.Yes;
            Assert.Equal(TransferStatus.Completed, Download(remoteFile, target).Status);
            Assert.Equal("alpha", File.ReadAllText(target));

            // the remote target exists: the upload decision provider declines, the stored bytes stay
            File.WriteAllText(Path.Combine(source, "a.txt"), "changed");
            gui.Gui.YesNoAnswer = YesNoDialogResult.No;
            Assert.Equal(TransferStatus.Cancelled, Upload(Path.Combine(source, "a.txt"), userFolder).Status);
            Assert.Equal("alpha", Encoding.UTF8.GetString(StoredBytes(remoteFile)));

            // The target is a MountedLocalPath prepared for execution in the profile folder,
            // downloaded with DownloadForImmediateUse and run through ExecuteTaskImmediately.
            MountedLocalPath execution = new IBardFilesExecutionManager(Path.Combine(temp, "profile")).PrepareExecutionDownload("a.txt");
            ITransferTask immediate = factory.CreateDownloadTask(remoteFile, execution, new DownloadOverwriteDecisionProvider(gui, false),
                TransferAction.DownloadForImmediateUse, 0, GuiProviderContext.InteractiveGui);
            Assert.True(manager.ExecuteTaskImmediately(immediate).WaitForCompletion(Wait));
            Assert.Equal("alpha", File.ReadAllText(execution.FullPath));
        }

        [Fact]
        public void CancelledQueueInvalidatesTokensAndSkipsQueuedTasks()
        {
            // The token is taken before CancelQueue; CancelQueue makes it invalid.
            ITransferToken token = manager.GetUploadToken();
            Assert.True(token.IsValid);
            manager.CancelQueue();
            Assert.False(token.IsValid);
            using (ISourceConnection connection = new SourceAccessManager().CreateConnection(IBardLocalPath.Wrap(source)))
            {
                IFSInfo info = connection.GetInfo(IBardLocalPath.Wrap(Path.Combine(source, "a.txt")));
                var task = factory.CreateUploadTask(info.LocalPath, info, userFolder, "a.txt", TransferAction.Upload, AddItemEffect.CopyItem, new UploadOverwriteDecisionProvider(gui),
                    new RemoteFileDescription(EncryptionType.None, false, false), false, token, 0, new TransferGroup(connection, GuiProviderContext.InteractiveGui), DateTime.Now);
                // A task holding the invalidated token is cancelled instead of uploaded and no
                // longer appears in the manager.
                manager.AddToQueue(task);
                Assert.True(manager.WaitForIdle(Wait));
                Assert.Equal(TransferStatus.Cancelled, task.Status);
                Assert.False(manager.Exists(t => t == task));
            }
        }
    }
}
