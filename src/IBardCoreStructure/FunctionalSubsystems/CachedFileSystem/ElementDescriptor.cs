/*
 * Copies what the service reports about an element into plain properties at construction time, so
 * later changes to the data do not affect it. It turns privileges and encryption into
 * FileAttributes. Null data describes the virtual root as a read-only directory with no size or
 * times.
 */
using IBardCoreStructure.FunctionalSubsystems.Crypt;
using IBardCoreStructure.RemoteCommunication;
using System;
using System.IO;

namespace IBardCoreStructure.FunctionalSubsystems.CachedFileSystem
{
    /// <summary>
    /// What the service says of an element, copied when the descriptor is made; without data, the virtual root.
    /// The service keeps no access time.
    /// </summary>
    [Serializable]
    internal class ElementDescriptor : IElementDescriptor
    {
        public ElementDescriptor(IRemoteFileData data)
        {
            if (data == null)
            {
                // For the root, size and times stay null and every boolean stays false.
                Attributes = FileAttributes.Directory | FileAttributes.ReadOnly;
                EncryptionAlgorithm = EncryptionType.None;
                return;
            }
            // Folders have no size.
            FileSize = data.IsFolder ? (long?)null : data.Size;
            CreationTime = data.CreationTime;
            LastWriteTime = data.LastWriteTime;
            // Example: a writable, unencrypted file collects no flags and reports Normal, while a
            // folder without write privilege reports Directory | ReadOnly.
            FileAttributes attributes = data.IsFolder ? FileAttributes.Directory : 0;
            if (!data.HasWritePrivilege)
            {
                attributes |= FileAttributes.ReadOnly;
            }
            if (data.Encryption != EncryptionType.None)
            {
                attributes |= FileAttributes.Encrypted;
            }
            Attributes = attributes == 0 ? FileAttributes.Normal : attributes;
            // An element is downloadable exactly when it is not damaged.
            IsDownloadable = !data.IsDamaged;
            IsWritable = data.HasWritePrivilege;
            IsShared = data.IsShared;
            IsDamaged = data.IsDamaged;
            IsVersioned = data.IsVersioned;
            EncryptionAlgorithm = data.Encryption;
            // Only a folder that has a file type counts as special; a file with a file type does
            // not.
            IsSpecialFolder = data.IsFolder && data.FileType.HasValue;
        }

        public long? FileSize { get; private set; }
        public DateTime? CreationTime { get; private set; }
        public DateTime? LastWriteTime { get; private set; }
        /// <summary>
        /// Nothing assigns this property, so it is always null.
        /// </summary>
        public DateTime? LastAccessTime { get; private set; }
        public FileAttributes Attributes { get; private set; }
        public bool IsDownloadable { get; private set; }
        public bool IsWritable { get; private set; }
        public bool IsShared { get; private set; }
        public bool IsDamaged { get; private set; }
        public bool IsVersioned { get; private set; }
        public EncryptionType EncryptionAlgorithm { get; private set; }
        public bool IsSpecialFolder { get; private set; }
    }
}
