// Stand-in for the IBard service (its web services, Spring API, rsync server and sign-in):
// its rsync server as IRSyncConnector for one signed-in login on this machine (Sid: the machine's MachineSid).
using IBardCoreStructure.FunctionalSubsystems.CachedFileSystem;
using IBardCoreStructure.FunctionalSubsystems.Crypt;
using IBardCoreStructure.RemoteCommunication;
using IBardCoreStructure.RemoteCommunication.RSync;
using System;
using System.IO;

namespace IBardService
{
    public class RSyncConnector : IRSyncConnector
    {
        private readonly IBardServer server;

        public RSyncConnector(IBardServer server, string login, string sid)
        {
            this.server = server;
            Login = login;
            Sid = sid;
            Credentials = new RSyncCredentials(login, sid);
        }

        public string Login { get; private set; }
        public string Sid { get; private set; }
        public IRSyncCredentials Credentials { get; private set; }

        internal IBardServer Server
        {
            get { return server; }
        }

        public IRemoteActionSession CreateSingleActionSession()
        {
            return new RemoteActionSession(this);
        }

        public IRemoteActionSession CreateNoTimeoutSingleActionSession()
        {
            return new RemoteActionSession(this);
        }

        public IGetFileChunkRSyncSession CreateDefaultGetFileChunkRSyncSession(IFileSystemHandle handle, uint transferId, IStreamDecoratorProviderFactory streamDecoratorProviderFactory)
        {
            IFileSystemElement element = (IFile)handle.GetElement();
            if (!element.DatabaseId.HasValue)
            {
                throw new ArgumentException("The element has no id on the server.", "handle");
            }
            return new GetFileChunkRSyncSession(server, element.DatabaseId.Value, transferId, streamDecoratorProviderFactory.GetProvider(element.Encryption));
        }

        /// <summary>Creates the file, or stores a new content of the existing file of that name (the old one becomes a previous version when versioning is on).</summary>
        public IRemoteFileData UploadFileContent(long parentId, string name, Stream content, EncryptionType encryption, DateTime lastWriteTime)
        {
            return server.StoreContent(Login, Sid, parentId, name, content, encryption, lastWriteTime);
        }

        /// <summary>The stored bytes of the file (versionId null) or of one of its previous versions.</summary>
        public Stream DownloadFileContent(long fileId, long? versionId)
        {
            return server.ReadContent(fileId, versionId);
        }
    }

    public class RSyncCredentials : IRSyncCredentials
    {
        public RSyncCredentials(string login, string sid)
        {
            Login = login;
            Sid = sid;
        }

        public string Login { get; private set; }
        public string Sid { get; private set; }
    }
}
