/*
 * Read-only description of one remote element as the server reports it: id, name, parent, size,
 * timestamps, owner, revision and encryption. It also carries flags for folder, synchronization,
 * versioning, sharing, damage and write privilege. IsParentSpecified accompanies ParentId, and
 * FileType is nullable.
 */
using IBardCoreStructure.FunctionalSubsystems.CachedFileSystem;
using IBardCoreStructure.FunctionalSubsystems.Crypt;
using System;

namespace IBardCoreStructure.RemoteCommunication
{
    public interface IRemoteFileData
    {
        long Id { get; }
        string Name { get; }
        long ParentId { get; }
        bool IsParentSpecified { get; }
        bool IsSynchronized { get; }
        bool IsFolder { get; }
        long Size { get; }
        DateTime CreationTime { get; }
        DateTime LastWriteTime { get; }
        string Owner { get; }
        long Revision { get; }
        EncryptionType Encryption { get; }
        bool IsVersioned { get; }
        bool IsShared { get; }
        bool IsDamaged { get; }
        bool HasWritePrivilege { get; }
        SpecialFileType? FileType { get; }
    }
}
