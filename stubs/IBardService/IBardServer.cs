// Stand-in for the IBard service (its web services, Spring API, rsync server and sign-in):
// the service over one server folder. Every IBardServer opened over the same folder in a process shares one state,
// which is kept in that folder, so a new process over the folder sees it. Faces: RemoteDataProvider, SpringApiClient,
// StaticDataProvider, RSyncConnector, ActionsAbstractFactory.
using IBardCommon;
using IBardCoreStructure.Configuration;
using IBardCoreStructure.FunctionalSubsystems.CachedFileSystem;
using IBardCoreStructure.FunctionalSubsystems.Crypt;
using IBardCoreStructure.RemoteCommunication.Exceptions.RSyncExceptions;
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace IBardService
{
    public class IBardServer
    {
        public const string TwoWaySyncFolderName = "Two-way sync";
        public const string DefaultSyncRootFolderName = "Backups";
        public const string DatabaseBackupsFolderName = "Database backups";
        public const int PaidPlanDatabaseBackups = 5;

        public IBardServer(string serverDirectory)
        {
            Store = ServerStore.Open(serverDirectory);
        }

        public string ServerDirectory
        {
            get { return Store.Directory; }
        }

        internal ServerStore Store { get; private set; }

        /// <summary>Signs in; the first sign-in of a login makes its account and its user folder.</summary>
        public LogOnResult LogOn(string login, string sid)
        {
            if (string.IsNullOrEmpty(login))
            {
                throw new ArgumentException("A login is required.", "login");
            }
            return Store.Change(s =>
            {
                AccountRecord account = FindOrMakeAccount(s, login);
                if (!string.IsNullOrEmpty(sid) && !account.ComputerNames.Any(c => c.Sid == sid))
                {
                    account.ComputerNames.Add(new ComputerNameRecord { Sid = sid, Name = Environment.MachineName });
                }
                UserType type = TypeOf(s, account);
                var information = new LogOnReturnInformation(account.Login, account.IsAdmin, type == UserType.Partner, type == UserType.Corporate,
                    account.IsPaid, account.IsPaid, account.IsPaid ? account.DatabaseBackupsAllowed : 0);
                var features = new Features(account.IsPaid, account.IsPaid, account.IsPaid);
                return new LogOnResult(account.Login, sid, information, features);
            });
        }

        /// <summary>Sets the paid plan on an account (making the account when it is new). Only tests call this.</summary>
        public void SetPaidPlanForTests(string login)
        {
            Store.Change(s =>
            {
                AccountRecord account = FindOrMakeAccount(s, login);
                account.IsPaid = true;
                account.DatabaseBackupsAllowed = PaidPlanDatabaseBackups;
            });
        }

        /// <summary>The service's operators post a message to a user; the agent fetches it with GetNextUserMessage.</summary>
        public void PostUserMessage(string login, string text)
        {
            Store.Change(s => ServerStore.Account(s, login).Messages.Add(new UserMessage("IBard", text, DateTime.UtcNow)));
        }

        /// <summary>Makes a subuser account under a corporate account.</summary>
        public void AddSubuser(string parentLogin, string subuserLogin)
        {
            Store.Change(s =>
            {
                ServerStore.Account(s, parentLogin);
                AccountRecord subuser = FindOrMakeAccount(s, subuserLogin);
                subuser.ParentLogin = parentLogin;
            });
        }

        /// <summary>Makes a group of an account's users.</summary>
        public void AddAccountGroup(string login, string groupName)
        {
            Store.Change(s =>
            {
                AccountRecord account = ServerStore.Account(s, login);
                if (!account.Groups.Contains(groupName))
                {
                    account.Groups.Add(groupName);
                }
            });
        }

        private static AccountRecord FindOrMakeAccount(ServerState s, string login)
        {
            AccountRecord account = s.Accounts.FirstOrDefault(a => string.Equals(a.Login, login, StringComparison.OrdinalIgnoreCase));
            if (account != null)
            {
                return account;
            }
            account = new AccountRecord
            {
                Login = login,
                Email = login.Contains("@") ? login : null,
                Secret = Guid.NewGuid().ToString("N"),
                Created = DateTime.UtcNow,
            };
            DateTime now = DateTime.UtcNow;
            long folderId = s.NewId();
            s.Elements.Add(new ElementRecord
            {
                Id = folderId,
                Name = login,
                ParentId = null,
                IsFolder = true,
                Owner = login,
                CreationTime = now,
                LastWriteTime = now,
                Revision = 1,
                Encryption = EncryptionType.None,
            });
            account.UserFolderId = folderId;
            s.Accounts.Add(account);
            return account;
        }

        // ---- shared by the faces ----

        /// <summary>An account with subusers is a partner, a subuser is corporate.</summary>
        internal static UserType TypeOf(ServerState s, AccountRecord account)
        {
            return s.Accounts.Any(a => a.ParentLogin == account.Login) ? UserType.Partner
                : account.ParentLogin != null ? UserType.Corporate : UserType.Individual;
        }

        internal static RemoteFileData ToData(ServerState s, ElementRecord e, string login)
        {
            SpecialFileType? fileType = e.Special;
            if (fileType == null && s.Roots.Any(r => r.FolderId == e.Id && r.TwoWay))
            {
                fileType = SpecialFileType.SyncRoot;
            }
            return new RemoteFileData
            {
                Id = s.Seen(e.Id),
                Name = e.Name,
                ParentId = s.Seen(e.ParentId.GetValueOrDefault()),
                IsParentSpecified = e.ParentId.HasValue,
                IsSynchronized = ServerStore.IsUnderRoot(s, e),
                IsFolder = e.IsFolder,
                Size = e.IsFolder ? 0 : e.Size,
                CreationTime = e.CreationTime,
                LastWriteTime = e.LastWriteTime,
                Owner = e.Owner,
                Revision = e.Revision,
                Encryption = e.Encryption,
                IsVersioned = ServerStore.IsVersioningOn(s, e),
                IsShared = e.Shares.Count > 0 || s.SharingsOutside.Any(o => o.FileId == e.Id),
                IsDamaged = e.IsDamaged,
                HasWritePrivilege = ServerStore.HasWritePrivilege(s, e, login),
                FileType = fileType,
            };
        }

        internal RemoteFileData StoreContent(string login, string sid, long parentId, string name, Stream content, EncryptionType encryption, DateTime lastWriteTime)
        {
            if (content == null)
            {
                throw new ArgumentNullException("content");
            }
            string temp = Path.Combine(ServerDirectory, "upload-" + Guid.NewGuid().ToString("N") + ".tmp");
            long size;
            using (var target = new FileStream(temp, FileMode.CreateNew, FileAccess.Write))
            {
                content.CopyTo(target);
                size = target.Length;
            }
            try
            {
                return Store.Change(s =>
                {
                    ElementRecord parent = ServerStore.GetFolder(s.SeenBy(login), parentId);
                    if (!ServerStore.HasWritePrivilege(s, parent, login))
                    {
                        throw new FileAccessDeniedException();
                    }
                    DateTime now = DateTime.UtcNow;
                    ElementRecord file = ServerStore.Child(s, parentId, name);
                    if (file != null && file.IsFolder)
                    {
                        throw new RSyncException();
                    }
                    if (file == null)
                    {
                        file = ServerStore.NewElement(s, parent.Id, name, false, login, encryption);
                    }
                    else
                    {
                        string current = Store.ContentPath(file.Id);
                        if (ServerStore.IsVersioningOn(s, file) && !file.IsDamaged && File.Exists(current))
                        {
                            var version = new VersionRecord { Id = s.NewId(), CreationTime = now, LastWriteTime = file.LastWriteTime, Size = file.Size };
                            File.Copy(current, Store.VersionPath(version.Id), true);
                            file.Versions.Add(version);
                        }
                        file.Revision++;
                        file.Encryption = encryption;
                    }
                    string contentPath = Store.ContentPath(file.Id);
                    if (File.Exists(contentPath))
                    {
                        File.Delete(contentPath);
                    }
                    File.Move(temp, contentPath);
                    file.Size = size;
                    file.IsDamaged = false;
                    file.LastWriteTime = lastWriteTime == default(DateTime) ? now : lastWriteTime;
                    LogUpload(s, file, sid, now);
                    return ToData(s, file, login);
                });
            }
            finally
            {
                if (File.Exists(temp))
                {
                    File.Delete(temp);
                }
            }
        }

        private static void LogUpload(ServerState s, ElementRecord file, string sid, DateTime now)
        {
            foreach (ElementRecord ancestor in ServerStore.Ancestors(s, file, false))
            {
                foreach (SyncRootRecord root in s.Roots.Where(r => r.FolderId == ancestor.Id))
                {
                    AccountRecord account = s.Accounts.FirstOrDefault(a => a.Login == root.Login);
                    if (account != null)
                    {
                        account.BackupLogs.Add(new BackupLogRecord
                        {
                            TaskId = root.FolderId,
                            Database = root.IsDatabaseRoot || ServerStore.Ancestors(s, file, false).Any(a => a.Special == SpecialFileType.DatabaseBackups),
                            Time = now,
                            Sid = sid,
                            Text = "Stored " + string.Join("/", ServerStore.PathParts(s, file)) + " (" + file.Size + " bytes, revision " + file.Revision + ")",
                        });
                    }
                }
            }
        }

        internal Stream ReadContent(long fileId, long? versionId)
        {
            string path = Store.Read(s =>
            {
                ElementRecord file = ServerStore.Get(s, fileId);
                if (file.IsFolder)
                {
                    throw new RSyncException();
                }
                if (versionId.HasValue)
                {
                    if (!file.Versions.Any(v => v.Id == versionId.Value))
                    {
                        throw new RSyncException();
                    }
                    return Store.VersionPath(versionId.Value);
                }
                return Store.ContentPath(file.Id);
            });
            return new MemoryStream(File.Exists(path) ? File.ReadAllBytes(path) : new byte[0], false);
        }

        internal static string Sha1Hex(string text)
        {
            using (SHA1 sha1 = SHA1.Create())
            {
                byte[] hash = sha1.ComputeHash(Encoding.UTF8.GetBytes(text));
                return string.Concat(hash.Select(b => b.ToString("x2")));
            }
        }
    }
}
