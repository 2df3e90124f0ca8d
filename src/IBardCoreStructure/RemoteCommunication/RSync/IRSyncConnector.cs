using IBardCoreStructure.FunctionalSubsystems.CachedFileSystem;
using IBardCoreStructure.FunctionalSubsystems.CredentialsStore;
using IBardCoreStructure.FunctionalSubsystems.Crypt;
using System;

namespace IBardCoreStructure.RemoteCommunication.RSync
{
    public interface IRSyncConnector
    {
        string Sid { get; }
        IRSyncCredentials Credentials { get; }
        IRemoteActionSession CreateSingleActionSession();
        IRemoteActionSession CreateNoTimeoutSingleActionSession();
        IGetFileChunkRSyncSession CreateDefaultGetFileChunkRSyncSession(IFileSystemHandle handle, uint transferId, IStreamDecoratorProviderFactory streamDecoratorProviderFactory);
    }
}
