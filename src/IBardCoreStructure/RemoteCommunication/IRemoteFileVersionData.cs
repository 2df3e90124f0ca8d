using System;

namespace IBardCoreStructure.RemoteCommunication
{
    public interface IRemoteFileVersionData
    {
        long Id { get; }
    }
}
