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
    }
}
