/*
 * One element of the cached remote tree: its internal id (the unit InternalPath is built from), an
 * optional database id, its name, state flags, encryption and its descriptor.
 */
using IBardCoreStructure.FunctionalSubsystems.Crypt;
using System;

namespace IBardCoreStructure.FunctionalSubsystems.CachedFileSystem
{
    public interface IFileSystemElement
    {
        ulong InternalId { get; }
        long? DatabaseId { get; }
        string Name { get; }
        bool IsSynchronized { get; }
        bool HasWritePrivilege { get; }
        bool IsVirtualElement { get; }
        EncryptionType Encryption { get; }
        IElementDescriptor GetDescriptor();
    }
}
