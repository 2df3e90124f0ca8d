// Stand-in for the IBard service (its web services, Spring API, rsync server and sign-in):
// a file or folder as the service describes it, and its versions.
using IBardCoreStructure.FunctionalSubsystems.CachedFileSystem;
using IBardCoreStructure.FunctionalSubsystems.Crypt;
using IBardCoreStructure.RemoteCommunication;
using System;

namespace IBardService
{
    public class RemoteFileData : IRemoteFileData
    {
        public long Id { get; internal set; }
        public string Name { get; internal set; }
        public long ParentId { get; internal set; }
        public bool IsParentSpecified { get; internal set; }
        public bool IsSynchronized { get; internal set; }
        public bool IsFolder { get; internal set; }
        public long Size { get; internal set; }
        public DateTime CreationTime { get; internal set; }
        public DateTime LastWriteTime { get; internal set; }
        public string Owner { get; internal set; }
        public long Revision { get; internal set; }
        public EncryptionType Encryption { get; internal set; }
        public bool IsVersioned { get; internal set; }
        public bool IsShared { get; internal set; }
        public bool IsDamaged { get; internal set; }
        public bool HasWritePrivilege { get; internal set; }
        public SpecialFileType? FileType { get; internal set; }
    }

    public class RemoteFileVersionData : IRemoteFileVersionData
    {
        public RemoteFileVersionData(long id, DateTime creationTime, DateTime lastWriteTime, long size)
        {
            Id = id;
            CreationTime = creationTime;
            LastWriteTime = lastWriteTime;
            Size = size;
        }

        public long Id { get; private set; }
        public DateTime CreationTime { get; private set; }
        public DateTime LastWriteTime { get; private set; }
        public long Size { get; private set; }
    }
}
