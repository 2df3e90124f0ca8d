/*
 * Empty interface that declares no members.
 */
using System;

namespace IBardCoreStructure.RemoteCommunication.QueryResponses
{
    public interface IRemoteDBBackupDetail
    {
    }
}
