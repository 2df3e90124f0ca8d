/*
 * Read-only description of one cached file-system element, as returned by
 * IFileSystemElement.GetDescriptor: a nullable size, three nullable timestamps, the file
 * attributes, a set of boolean flags and the encryption algorithm.
 */
using System.IO;
using IBardCoreStructure.FunctionalSubsystems.Crypt;
using System;

namespace IBardCoreStructure.FunctionalSubsystems.CachedFileSystem
{
    public interface IElementDescriptor
    {
        long? FileSize { get; }
        DateTime? CreationTime { get; }
        DateTime? LastWriteTime { get; }
        DateTime? LastAccessTime { get; }
        FileAttributes Attributes { get; }
        bool IsDownloadable { get; }
        bool IsWritable { get; }
        bool IsShared { get; }
        bool IsDamaged { get; }
        bool IsVersioned { get; }
        EncryptionType EncryptionAlgorithm { get; }
        bool IsSpecialFolder { get; }
    }
}
