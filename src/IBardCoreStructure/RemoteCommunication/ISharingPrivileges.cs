/*
 * One user's sharing entry: a login plus read and write flags.
 */
using System;

namespace IBardCoreStructure.RemoteCommunication
{
    public interface ISharingPrivileges
    {
        string UserLogin { get; }
        bool ReadPrivilege { get; }
        bool WritePrivilege { get; }
    }
}
