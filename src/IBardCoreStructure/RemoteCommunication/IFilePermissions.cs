/*
 * Permissions of an element for its owner, group and others, with read and write flags per class
 * and an IsOwner flag.
 */
using System;

namespace IBardCoreStructure.RemoteCommunication
{
    public interface IFilePermissions
    {
        string Owner { get; }
        bool IsOwner { get; }
        string GroupName { get; }
        bool GroupRead { get; }
        bool GroupWrite { get; }
        bool OthersRead { get; }
        bool OthersWrite { get; }
    }
}
