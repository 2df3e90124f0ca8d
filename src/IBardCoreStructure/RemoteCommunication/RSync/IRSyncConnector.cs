/*
 * Declares the connection to the server for one SID and set of credentials. It opens single-action
 * sessions with or without a timeout and opens chunked download sessions for a handle. It also
 * uploads a stream as a new file under a parent id and downloads a file's content as a stream.
 */
using IBardCoreStructure.FunctionalSubsystems.CachedFileSystem;
using IBardCoreStructure.FunctionalSubsystems.CredentialsStore;
using IBardCoreStructure.FunctionalSubsystems.Crypt;
using System;
using System.IO;

namespace IBardCoreStructure.RemoteCommunication.RSync
{
    public interface IRSyncConnector
    {
        string Sid { get; }
        IRSyncCredentials Credentials { get; }
        IRemoteActionSession CreateSingleActionSession();
        IRemoteActionSession CreateNoTimeoutSingleActionSession();
        IGetFileChunkRSyncSession CreateDefaultGetFileChunkRSyncSession(IFileSystemHandle handle, uint transferId, IStreamDecoratorProviderFactory streamDecoratorProviderFactory);
        IRemoteFileData UploadFileContent(long parentId, string name, Stream content, EncryptionType encryption, DateTime lastWriteTime);
        /// <summary>
        /// versionId is nullable, so a call may leave out a specific version.
        /// </summary>
        Stream DownloadFileContent(long fileId, long? versionId);
    }
}
