/*
 * Declares queries and commands against the remote service. Most calls are addressed by a numeric
 * file or folder id; a few take remote paths, server and database names, or user hashes instead.
 * Besides reads, it declares calls that change remote state, such as sending an invitation,
 * setting or deleting the user's avatar, and refreshing account groups and subusers.
 */
using IBardCommon.Paths;
using IBardCoreStructure.FunctionalSubsystems.CachedFileSystem;
using IBardCoreStructure.HighLevelLogic;
using IBardCoreStructure.RemoteCommunication.CSM;
using IBardCoreStructure.RemoteCommunication.QueryResponses;
using System;
using System.Collections.Generic;

namespace IBardCoreStructure.RemoteCommunication
{
    public interface IRemoteDataProvider
    {
        IRemoteFileData GetFile(long fileId);
        /// <summary>
        /// SynchronizationWalker calls this with folder ids it has just found or made, and reads
        /// each child's name, id and folder flag.
        /// </summary>
        ICollection<IRemoteFileData> GetChildren(long folderId);
        ICollection<IRemoteFileData> GetRootChildren();
        IBardVisualRemotePath GetFileRemotePath(long fileId);
        IRemoteFileData GetSpecialFolder(SpecialFileType specialFileType, string parameter);
        IEnumerable<IRemoteFileData> FindFilesIncluding(long[] folderIds, string query);
        ICollection<IRemoteFileVersionData> GetFileVersions(long fileId);
        IFilePermissions GetFilePermissions(long fileId);
        bool IsSynchronizationRoot(long fileId);
        bool IsTwoWaySynchronizationRoot(long fileId);
        /// <summary>
        /// Unlike the other synchronization queries, these two take a remote path, not an id.
        /// </summary>
        bool HasSynchronizedDescendant(IBardVisualRemotePath remotePath);
        IEnumerable<IBardVisualRemotePath> GetDescendantSynchronizationRoots(IBardVisualRemotePath remotePath);
        ICollection<IRemoteFileData> GetSynchronizedRoots();
        ICollection<ISharingPrivileges> GetSharingInfo(long fileId);
        bool IsSharedWithWritePrivilege(long fileId);
        void SendInvitation(string eMail, int type);
        bool IsDatabaseFile(long fileId);
        IRemoteDatabaseFileData GetDatabaseBackupFile(long fileId);
        IRemoteDatabaseBackupDetails GetDatabaseBackupDetails(long backupId);
        IRemoteDatabaseBackupDetails GetDatabaseBackupDetails(string serverName, string databaseName);
        long? GetDatabaseBackupId(string serverName, string databaseName);
        ICollection<IRemoteDBBackupDetail> GetAllDBBackupDetails();
        ICachedItem<IAccount> AccountDetails { get; }
        ICollection<string> GetAccountGroups();
        void RefreshAccountGroups();
        ICollection<string> GetAccountSubusers();
        void RefreshAccountSubusers();
        IUserMessage GetNextUserMessage();
        string GetAutoLoginHash(UserProfileLinkTag? linkTag, string parameters);
        IAvatar GetUserAvatar(int avatarSize);
        /// <summary>
        /// Each avatar getter has an overload that also takes a last-modified date.
        /// </summary>
        IAvatar GetUserAvatar(int avatarSize, DateTime lastModified);
        IAvatar GetAvatar(string ssoUserHash, int avatarSize);
        IAvatar GetAvatar(string ssoUserHash, int avatarSize, DateTime lastModified);
        void SetUserAvatar(byte[] avatar);
        void DeleteUserAvatar();
        ICSMProfile GetUserProfile();
        IRemoteUserSettings GetRemoteUserSettings();
    }
}
