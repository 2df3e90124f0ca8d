/*
 * One stored version of a remote file: its id, timestamps and size. IGui.ShowFilePropertiesForm
 * accepts a collection of these.
 */
using System;

namespace IBardCoreStructure.RemoteCommunication
{
    public interface IRemoteFileVersionData
    {
        long Id { get; }
        DateTime CreationTime { get; }
        DateTime LastWriteTime { get; }
        long Size { get; }
    }
}
