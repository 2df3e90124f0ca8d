using IBardCoreStructure.FunctionalSubsystems.Crypt;
using IBardCoreStructure.RemoteCommunication;

namespace IBardCoreStructure.FunctionalSubsystems.CachedFileSystem
{
    /// <summary>
    /// An element of the cached remote tree as the service last described it. Its internal id is its
    /// database id; without data it is the virtual root (no database id, id 0, nothing writable).
    /// </summary>
    internal abstract class CachedElement : IFileSystemElement
    {
        protected CachedElement(IRemoteFileData data)
        {
            Data = data;
        }

        protected IRemoteFileData Data { get; private set; }

        public ulong InternalId
        {
            get { return Data == null ? 0UL : (ulong)Data.Id; }
        }

        public long? DatabaseId
        {
            get { return Data == null ? (long?)null : Data.Id; }
        }

        public string Name
        {
            get { return Data == null ? string.Empty : Data.Name; }
        }

        public bool IsSynchronized
        {
            get { return Data != null && Data.IsSynchronized; }
        }

        public bool HasWritePrivilege
        {
            get { return Data != null && Data.HasWritePrivilege; }
        }

        public bool IsVirtualElement
        {
            get { return Data == null; }
        }

        public EncryptionType Encryption
        {
            get { return Data == null ? EncryptionType.None : Data.Encryption; }
        }

        public IElementDescriptor GetDescriptor()
        {
            return new ElementDescriptor(Data);
        }

        public override string ToString()
        {
            return Name + " (" + InternalId + ")";
        }
    }
}
