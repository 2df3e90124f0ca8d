/*
 * Declares sharing operations bound to one element and its remote path: share it with a user by
 * login, unshare it from one user or from everyone, and read the current sharing entries.
 * IGui.ShowItemSharingGui receives an instance.
 */
using IBardCommon.Paths;
using IBardCoreStructure.FunctionalSubsystems.CachedFileSystem;
using IBardCoreStructure.RemoteCommunication;
using System;
using System.Collections.Generic;

namespace IBardCoreStructure.HighLevelLogic
{
    public interface IShareElementActions
    {
        void UnshareFileWithAllUsers();
        void UnshareFileWithUser(string userLogin);
        void ShareWithUser(string userLogin, bool read, bool write);
        ICollection<ISharingPrivileges> GetSharingInfo();
        IFileSystemElement SharingElement { get; }
        IBardVisualRemotePath RemotePath { get; }
    }
}
