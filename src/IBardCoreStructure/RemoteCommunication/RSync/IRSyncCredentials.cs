/*
 * Credentials contract that exposes one read-only string, Sid.
 */
using System;

namespace IBardCoreStructure.RemoteCommunication.RSync
{
    public interface IRSyncCredentials
    {
        string Sid { get; }
    }
}
