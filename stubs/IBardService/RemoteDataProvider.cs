// Stand-in for the IBard service (its web services, Spring API, rsync server and sign-in):
// its web services as IRemoteDataProvider for one signed-in login; every answer comes from the stored state.
using IBardCommon;
using IBardCommon.Paths;
using IBardCoreStructure.FunctionalSubsystems.CachedFileSystem;
using IBardCoreStructure.HighLevelLogic;
using IBardCoreStructure.RemoteCommunication;
using IBardCoreStructure.RemoteCommunication.CSM;
using IBardCoreStructure.RemoteCommunication.Exceptions.RSyncExceptions;
using IBardCoreStructure.RemoteCommunication.QueryResponses;
using System;
using System.Collections.Generic;
using System.Linq;

namespace IBardService
{
    public class RemoteDataProvider : IRemoteDataProvider
    {
        private readonly IBardServer server;
        private readonly string login;
        private readonly string sid;
        private readonly CachedItem<IAccount> accountDetails;

        public RemoteDataProvider(IBardServer server, string login, string sid)
        {
            this.server = server;
            this.login = login;
            this.sid = sid;
            accountDetails = new CachedItem<IAccount>(ReadAccount);
        }

        private LoginStore Store
        {
            get { return new LoginStore(server.Store, login); }
        }

        public IRemoteFileData GetFile(long fileId)
        {
            return Store.Read(s => IBardServer.ToData(s, ServerStore.Get(s, fileId), login));
        }

        public ICollection<IRemoteFileData> GetChildren(long folderId)
        {
            return Store.Read(s =>
            {
                ServerStore.GetFolder(s, folderId);
                AccountRecord account = ServerStore.Account(s, login);
                return ServerStore.Children(s, folderId).Where(e => ServerStore.IsVisible(s, e, account)).Select(e => (IRemoteFileData)IBardServer.ToData(s, e, login)).ToList();
            });
        }

        public ICollection<IRemoteFileData> GetRootChildren()
        {
            return Store.Read(s => ServerStore.RootChildren(s, ServerStore.Account(s, login))
                .Select(e => (IRemoteFileData)IBardServer.ToData(s, e, login)).ToList());
        }

        public IBardVisualRemotePath GetFileRemotePath(long fileId)
        {
            return Store.Read(s => new IBardVisualRemotePath(ServerStore.PathParts(s, ServerStore.Get(s, fileId))));
        }

        public IRemoteFileData GetSpecialFolder(SpecialFileType specialFileType, string parameter)
        {
            return Store.Change(s =>
            {
                AccountRecord account = ServerStore.Account(s, login);
                ElementRecord folder;
                switch (specialFileType)
                {
                    case SpecialFileType.TwoWaySync:
                        folder = ServerStore.FindOrMakeFolder(s, account.UserFolderId, IBardServer.TwoWaySyncFolderName, login, SpecialFileType.TwoWaySync);
                        break;
                    case SpecialFileType.DatabaseBackups:
                        folder = ServerStore.FindOrMakeFolder(s, account.UserFolderId, IBardServer.DatabaseBackupsFolderName, login, SpecialFileType.DatabaseBackups);
                        if (!string.IsNullOrEmpty(parameter))
                        {
                            folder = ServerStore.FindOrMakeFolder(s, folder.Id, parameter, login, null);
                        }
                        break;
                    default:
                        string name = string.IsNullOrEmpty(parameter) ? IBardServer.DefaultSyncRootFolderName : parameter;
                        folder = ServerStore.FindOrMakeFolder(s, account.UserFolderId, name, login, SpecialFileType.SyncRoot);
                        break;
                }
                return IBardServer.ToData(s, folder, login);
            });
        }

        public IEnumerable<IRemoteFileData> FindFilesIncluding(long[] folderIds, string query)
        {
            return Store.Read(s => s.Elements
                .Where(e => e.ParentId.HasValue && folderIds.Select(s.Stored).Contains(e.ParentId.Value)
                    && (string.IsNullOrEmpty(query) || e.Name.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0))
                .Select(e => (IRemoteFileData)IBardServer.ToData(s, e, login))
                .ToList());
        }

        public ICollection<IRemoteFileVersionData> GetFileVersions(long fileId)
        {
            return Store.Read(s => ServerStore.Get(s, fileId).Versions
                .OrderByDescending(v => v.CreationTime)
                .Select(v => (IRemoteFileVersionData)new RemoteFileVersionData(v.Id, v.CreationTime, v.LastWriteTime, v.Size))
                .ToList());
        }

        public IFilePermissions GetFilePermissions(long fileId)
        {
            return Store.Read(s =>
            {
                ElementRecord e = ServerStore.Get(s, fileId);
                return new FilePermissions
                {
                    Owner = e.Owner,
                    IsOwner = string.Equals(e.Owner, login, StringComparison.OrdinalIgnoreCase),
                    GroupName = e.GroupName,
                    GroupRead = e.GroupRead,
                    GroupWrite = e.GroupWrite,
                    OthersRead = e.OthersRead,
                    OthersWrite = e.OthersWrite,
                };
            });
        }

        public bool IsSynchronizationRoot(long fileId)
        {
            return Store.Read(s => s.Roots.Any(r => r.FolderId == fileId));
        }

        public bool IsTwoWaySynchronizationRoot(long fileId)
        {
            return Store.Read(s => s.Roots.Any(r => r.FolderId == fileId && r.TwoWay));
        }

        public bool HasSynchronizedDescendant(IBardVisualRemotePath remotePath)
        {
            return GetDescendantSynchronizationRoots(remotePath).Any();
        }

        public IEnumerable<IBardVisualRemotePath> GetDescendantSynchronizationRoots(IBardVisualRemotePath remotePath)
        {
            return Store.Read(s =>
            {
                ElementRecord top = ServerStore.Resolve(s, ServerStore.Account(s, login), remotePath.FullPath);
                if (top == null)
                {
                    return new List<IBardVisualRemotePath>();
                }
                return s.Roots.Select(r => r.FolderId).Distinct()
                    .Where(id => ServerStore.IsInSubtree(s, id, top.Id))
                    .Select(id => new IBardVisualRemotePath(ServerStore.PathParts(s, ServerStore.Find(s, id))))
                    .ToList();
            });
        }

        /// <summary>The roots that this machine synchronizes.</summary>
        public ICollection<IRemoteFileData> GetSynchronizedRoots()
        {
            return Store.Read(s => s.Roots
                .Where(r => r.Sid == sid && string.Equals(r.Login, login, StringComparison.OrdinalIgnoreCase))
                .Select(r => ServerStore.Find(s, r.FolderId))
                .Where(e => e != null)
                .Select(e => (IRemoteFileData)IBardServer.ToData(s, e, login))
                .ToList());
        }

        public ICollection<ISharingPrivileges> GetSharingInfo(long fileId)
        {
            return Store.Read(s => ServerStore.Get(s, fileId).Shares
                .Select(sh => (ISharingPrivileges)new SharingPrivileges(sh.UserLogin, sh.Read, sh.Write))
                .ToList());
        }

        /// <summary>Whether the element or one of its folders is shared with someone who may write.</summary>
        public bool IsSharedWithWritePrivilege(long fileId)
        {
            return Store.Read(s => ServerStore.Ancestors(s, ServerStore.Get(s, fileId), true).Any(e => e.Shares.Any(sh => sh.Write)));
        }

        public void SendInvitation(string eMail, int type)
        {
            Store.Change(s => ServerStore.Account(s, login).Invitations.Add(new TextRecord { Time = DateTime.UtcNow, Text = eMail, Detail = type.ToString() }));
        }

        // A database backup file is a file in <database backups folder>/<server>/<database>/; the backup id is the database folder's id.

        private static bool TryGetDatabaseFolders(ServerState s, ElementRecord file, out ElementRecord serverFolder, out ElementRecord databaseFolder)
        {
            serverFolder = null;
            databaseFolder = null;
            if (file == null || file.IsFolder)
            {
                return false;
            }
            ElementRecord[] ancestors = ServerStore.Ancestors(s, file, false).ToArray();
            if (ancestors.Length < 3 || ancestors[2].Special != SpecialFileType.DatabaseBackups)
            {
                return false;
            }
            databaseFolder = ancestors[0];
            serverFolder = ancestors[1];
            return true;
        }

        public bool IsDatabaseFile(long fileId)
        {
            return Store.Read(s =>
            {
                ElementRecord serverFolder, databaseFolder;
                return TryGetDatabaseFolders(s, ServerStore.Find(s, fileId), out serverFolder, out databaseFolder);
            });
        }

        public IRemoteDatabaseFileData GetDatabaseBackupFile(long fileId)
        {
            return Store.Read(s =>
            {
                ElementRecord file = ServerStore.Get(s, fileId);
                ElementRecord serverFolder, databaseFolder;
                if (!TryGetDatabaseFolders(s, file, out serverFolder, out databaseFolder))
                {
                    return null;
                }
                return ToDatabaseFile(file, serverFolder, databaseFolder);
            });
        }

        private static RemoteDatabaseFileData ToDatabaseFile(ElementRecord file, ElementRecord serverFolder, ElementRecord databaseFolder)
        {
            return new RemoteDatabaseFileData
            {
                FileId = file.Id,
                FileName = file.Name,
                BackupId = databaseFolder.Id,
                ServerName = serverFolder.Name,
                DatabaseName = databaseFolder.Name,
                Size = file.Size,
                BackupTime = file.LastWriteTime,
            };
        }

        private static IEnumerable<ElementRecord[]> DatabaseFolders(ServerState s, AccountRecord account)
        {
            ElementRecord backups = ServerStore.Children(s, account.UserFolderId).FirstOrDefault(e => e.Special == SpecialFileType.DatabaseBackups);
            if (backups == null)
            {
                yield break;
            }
            foreach (ElementRecord serverFolder in ServerStore.Children(s, backups.Id).Where(e => e.IsFolder))
            {
                foreach (ElementRecord databaseFolder in ServerStore.Children(s, serverFolder.Id).Where(e => e.IsFolder))
                {
                    yield return new[] { serverFolder, databaseFolder };
                }
            }
        }

        private static RemoteDatabaseBackupDetails ToDetails(ServerState s, ElementRecord serverFolder, ElementRecord databaseFolder)
        {
            return new RemoteDatabaseBackupDetails
            {
                BackupId = databaseFolder.Id,
                ServerName = serverFolder.Name,
                DatabaseName = databaseFolder.Name,
                Files = ServerStore.Children(s, databaseFolder.Id).Where(e => !e.IsFolder)
                    .OrderBy(e => e.LastWriteTime)
                    .Select(e => ToDatabaseFile(e, serverFolder, databaseFolder)).ToList(),
            };
        }

        public IRemoteDatabaseBackupDetails GetDatabaseBackupDetails(long backupId)
        {
            return Store.Read(s => DatabaseFolders(s, ServerStore.Account(s, login))
                .Where(p => p[1].Id == backupId)
                .Select(p => ToDetails(s, p[0], p[1]))
                .FirstOrDefault());
        }

        public IRemoteDatabaseBackupDetails GetDatabaseBackupDetails(string serverName, string databaseName)
        {
            return Store.Read(s => DatabaseFolders(s, ServerStore.Account(s, login))
                .Where(p => string.Equals(p[0].Name, serverName, StringComparison.OrdinalIgnoreCase) && string.Equals(p[1].Name, databaseName, StringComparison.OrdinalIgnoreCase))
                .Select(p => ToDetails(s, p[0], p[1]))
                .FirstOrDefault());
        }

        public long? GetDatabaseBackupId(string serverName, string databaseName)
        {
            var details = (RemoteDatabaseBackupDetails)GetDatabaseBackupDetails(serverName, databaseName);
            return details == null ? (long?)null : details.BackupId;
        }

        public ICollection<IRemoteDBBackupDetail> GetAllDBBackupDetails()
        {
            return Store.Read(s => DatabaseFolders(s, ServerStore.Account(s, login))
                .Select(p =>
                {
                    List<ElementRecord> files = ServerStore.Children(s, p[1].Id).Where(e => !e.IsFolder).ToList();
                    return (IRemoteDBBackupDetail)new RemoteDBBackupDetail
                    {
                        BackupId = p[1].Id,
                        ServerName = p[0].Name,
                        DatabaseName = p[1].Name,
                        FilesCount = files.Count,
                        LastBackupTime = files.Count == 0 ? (DateTime?)null : files.Max(e => e.LastWriteTime),
                        TotalSize = files.Sum(e => e.Size),
                    };
                })
                .ToList());
        }

        public ICachedItem<IAccount> AccountDetails
        {
            get { return accountDetails; }
        }

        private IAccount ReadAccount()
        {
            return Store.Read(s =>
            {
                AccountRecord account = ServerStore.Account(s, login);
                List<ElementRecord> owned = s.Elements.Where(e => !e.IsFolder && string.Equals(e.Owner, login, StringComparison.OrdinalIgnoreCase)).ToList();
                return (IAccount)new Account
                {
                    Login = account.Login,
                    Email = account.Email,
                    UserType = IBardServer.TypeOf(s, account),
                    IsAdmin = account.IsAdmin,
                    IsPaid = account.IsPaid,
                    UsedSpace = owned.Sum(e => e.Size + e.Versions.Sum(v => v.Size)),
                    FilesCount = owned.Count,
                    Created = account.Created,
                };
            });
        }

        public ICollection<string> GetAccountGroups()
        {
            return Store.Read(s => ServerStore.Account(s, login).Groups.ToList());
        }

        public void RefreshAccountGroups()
        {
            Store.ForceReload();
        }

        public ICollection<string> GetAccountSubusers()
        {
            return Store.Read(s => s.Accounts.Where(a => string.Equals(a.ParentLogin, login, StringComparison.OrdinalIgnoreCase)).Select(a => a.Login).ToList());
        }

        public void RefreshAccountSubusers()
        {
            Store.ForceReload();
        }

        /// <summary>Takes the next message of the user's queue; a message without text when the queue is empty.</summary>
        public IUserMessage GetNextUserMessage()
        {
            return Store.Change(s =>
            {
                AccountRecord account = ServerStore.Account(s, login);
                if (account.Messages.Count == 0)
                {
                    return new UserMessage(null, null, DateTime.UtcNow);
                }
                UserMessage message = account.Messages[0];
                account.Messages.RemoveAt(0);
                return message;
            });
        }

        public string GetAutoLoginHash(UserProfileLinkTag? linkTag, string parameters)
        {
            return Store.Read(s =>
            {
                AccountRecord account = ServerStore.Account(s, login);
                return IBardServer.Sha1Hex(account.Login + ":" + account.Secret + ":" + (linkTag.HasValue ? linkTag.Value.ToString() : string.Empty) + ":" + parameters);
            });
        }

        public IAvatar GetUserAvatar(int avatarSize)
        {
            return GetUserAvatar(avatarSize, DateTime.MinValue);
        }

        /// <summary>The user's avatar when it changed after lastModified, else null.</summary>
        public IAvatar GetUserAvatar(int avatarSize, DateTime lastModified)
        {
            return Store.Read(s => AvatarOf(ServerStore.Account(s, login), avatarSize, lastModified));
        }

        public IAvatar GetAvatar(string ssoUserHash, int avatarSize)
        {
            return GetAvatar(ssoUserHash, avatarSize, DateTime.MinValue);
        }

        /// <summary>The avatar of the user whose SSO hash (SHA1 hex of the login) is given.</summary>
        public IAvatar GetAvatar(string ssoUserHash, int avatarSize, DateTime lastModified)
        {
            return Store.Read(s =>
            {
                AccountRecord account = s.Accounts.FirstOrDefault(a => string.Equals(SsoUserHash(a.Login), ssoUserHash, StringComparison.OrdinalIgnoreCase));
                return account == null ? null : AvatarOf(account, avatarSize, lastModified);
            });
        }

        public static string SsoUserHash(string userLogin)
        {
            return IBardServer.Sha1Hex(userLogin.ToLowerInvariant());
        }

        private static IAvatar AvatarOf(AccountRecord account, int avatarSize, DateTime lastModified)
        {
            if (account.Avatar == null || account.AvatarModified <= lastModified)
            {
                return null;
            }
            return new Avatar((byte[])account.Avatar.Clone(), avatarSize, account.AvatarModified);
        }

        public void SetUserAvatar(byte[] avatar)
        {
            Store.Change(s =>
            {
                AccountRecord account = ServerStore.Account(s, login);
                account.Avatar = avatar == null ? null : (byte[])avatar.Clone();
                account.AvatarModified = DateTime.UtcNow;
            });
        }

        public void DeleteUserAvatar()
        {
            Store.Change(s =>
            {
                AccountRecord account = ServerStore.Account(s, login);
                account.Avatar = null;
                account.AvatarModified = DateTime.UtcNow;
            });
        }

        public ICSMProfile GetUserProfile()
        {
            return Store.Read(s =>
            {
                AccountRecord account = ServerStore.Account(s, login);
                return new CSMProfile { Login = account.Login, Email = account.Email, Created = account.Created };
            });
        }

        public IRemoteUserSettings GetRemoteUserSettings()
        {
            return Store.Read(s =>
            {
                AccountRecord account = ServerStore.Account(s, login);
                return new RemoteUserSettings
                {
                    AllowRemoteLogout = account.AllowRemoteLogout,
                    ComputerNames = account.ComputerNames.ToDictionary(c => c.Sid, c => c.Name),
                };
            });
        }
    }
}
