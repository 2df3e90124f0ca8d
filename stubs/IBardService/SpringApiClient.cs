// Stand-in for the IBard service (its web services, Spring API, rsync server and sign-in):
// the Spring API (REST) client, answered from the service's stored state for one signed-in login.
using IBardCoreStructure.RemoteCommunication;
using IBardService;
using System;
using System.Collections.Generic;
using System.Linq;

namespace IBardRemoteActions.EventServer
{
    public class SpringApiClient
    {
        private readonly IBardServer server;
        private readonly string login;

        public SpringApiClient(IBardServer server, string login)
        {
            this.server = server;
            this.login = login;
        }

        private LoginStore Store
        {
            get { return new LoginStore(server.Store, login); }
        }

        public ISharingOutside CreateSharingOutside(long fileId, string name)
        {
            return Store.Change(s =>
            {
                ServerStore.Get(s, fileId);
                AccountRecord account = ServerStore.Account(s, login);
                var record = new SharingOutsideRecord { Id = s.NewId(), FileId = fileId, Name = name, Created = DateTime.UtcNow };
                record.Link = s.UrlsBase + "/share/" + IBardServer.Sha1Hex(account.Secret + ":" + record.Id);
                s.SharingsOutside.Add(record);
                return ToSharing(record);
            });
        }

        public ISharingOutside EditSharingOutside(ISharingOutside sharing)
        {
            var edited = sharing as SharingOutside;
            if (edited == null)
            {
                throw new ArgumentException("Not a sharing of this service.", "sharing");
            }
            return Store.Change(s =>
            {
                SharingOutsideRecord record = s.SharingsOutside.FirstOrDefault(o => o.Id == edited.Id);
                if (record == null)
                {
                    throw new ArgumentException("No such sharing: " + edited.Id, "sharing");
                }
                record.Name = edited.Name;
                return ToSharing(record);
            });
        }

        public void DeleteSharingOutside(long sharingOutsideId)
        {
            Store.Change(s => s.SharingsOutside.RemoveAll(o => o.Id == sharingOutsideId));
        }

        public ISharingOutside GetSharingOutside(long fileId)
        {
            return Store.Read(s =>
            {
                SharingOutsideRecord record = s.SharingsOutside.FirstOrDefault(o => o.FileId == fileId);
                return record == null ? null : ToSharing(record);
            });
        }

        private static ISharingOutside ToSharing(SharingOutsideRecord record)
        {
            return new SharingOutside(record.Id, record.FileId, record.Name, record.Link);
        }

        public List<ISharingPrivileges> GetSharingInsideUsers(long fileId, object unknown)
        {
            return Store.Read(s => ServerStore.Get(s, fileId).Shares
                .Select(sh => (ISharingPrivileges)new SharingPrivileges(sh.UserLogin, sh.Read, sh.Write))
                .ToList());
        }

        public IUserProfile GetUserProfile()
        {
            return Store.Read(s =>
            {
                AccountRecord account = ServerStore.Account(s, login);
                return new UserProfile { Login = account.Login, Email = account.Email };
            });
        }

        /// <summary>The partner profile of an account that has subusers; null for others.</summary>
        public IPartnerProfile GetPartnerProfile()
        {
            return Store.Read(s =>
            {
                AccountRecord account = ServerStore.Account(s, login);
                int subusers = s.Accounts.Count(a => a.ParentLogin == account.Login);
                if (subusers == 0)
                {
                    return null;
                }
                return new PartnerProfile { Login = account.Login, LogoName = account.LogoName, SubusersCount = subusers };
            });
        }

        public void RefreshUserProfile()
        {
            Store.ForceReload();
        }

        public void DeleteLogo()
        {
            Store.Change(s =>
            {
                AccountRecord account = ServerStore.Account(s, login);
                account.Logo = null;
                account.LogoName = null;
            });
        }

        public void SetLogo(string fileName, byte[] bytes)
        {
            Store.Change(s =>
            {
                AccountRecord account = ServerStore.Account(s, login);
                account.LogoName = fileName;
                account.Logo = bytes == null ? null : (byte[])bytes.Clone();
            });
        }

        public byte[] GetLogo()
        {
            return Store.Read(s =>
            {
                byte[] logo = ServerStore.Account(s, login).Logo;
                return logo == null ? null : (byte[])logo.Clone();
            });
        }

        public IList<IBackupNotificationsSetting> GetDatabaseBackupNotifications(long taskId)
        {
            return GetNotifications(true, taskId);
        }

        public bool UpdateDatabaseBackupNotifications(long taskId, IEnumerable<IBackupNotificationsSetting> settings)
        {
            return UpdateNotifications(true, taskId, settings);
        }

        public IList<IBackupNotificationsSetting> GetFileBackupNotifications(long taskId)
        {
            return GetNotifications(false, taskId);
        }

        public bool UpdateFileBackupNotifications(long taskId, IEnumerable<IBackupNotificationsSetting> settings)
        {
            return UpdateNotifications(false, taskId, settings);
        }

        private IList<IBackupNotificationsSetting> GetNotifications(bool database, long taskId)
        {
            return Store.Read(s =>
            {
                NotificationsRecord record = ServerStore.Account(s, login).Notifications.FirstOrDefault(n => n.Database == database && n.TaskId == taskId);
                return record == null
                    ? new List<IBackupNotificationsSetting>()
                    : record.Settings.Cast<IBackupNotificationsSetting>().ToList();
            });
        }

        private bool UpdateNotifications(bool database, long taskId, IEnumerable<IBackupNotificationsSetting> settings)
        {
            List<BackupNotificationsSetting> stored = (settings ?? Enumerable.Empty<IBackupNotificationsSetting>()).Select(ToStored).ToList();
            return Store.Change(s =>
            {
                AccountRecord account = ServerStore.Account(s, login);
                account.Notifications.RemoveAll(n => n.Database == database && n.TaskId == taskId);
                account.Notifications.Add(new NotificationsRecord { Database = database, TaskId = taskId, Settings = stored });
                return true;
            });
        }

        private static BackupNotificationsSetting ToStored(IBackupNotificationsSetting setting)
        {
            var stored = setting as BackupNotificationsSetting;
            if (stored == null)
            {
                throw new ArgumentException("Not a notification setting of this service.", "settings");
            }
            return stored;
        }

        public IDailyNotificationsSetting GetDailyNotifications()
        {
            return Store.Read(s => ServerStore.Account(s, login).DailyNotifications);
        }

        public bool UpdateDailyNotifications(IDailyNotificationsSetting setting)
        {
            var stored = setting as DailyNotificationsSetting;
            if (setting != null && stored == null)
            {
                throw new ArgumentException("Not a notification setting of this service.", "setting");
            }
            return Store.Change(s =>
            {
                ServerStore.Account(s, login).DailyNotifications = stored;
                return true;
            });
        }

        /// <summary>The log lines of the database root (task) with this id, newest last.</summary>
        public IList<IBackupLog> GetDatabaseBackupLogs(long taskId)
        {
            return GetLogs(true, taskId);
        }

        /// <summary>The log lines of the backup root (task) with this id, newest last.</summary>
        public IList<IBackupLog> GetFileBackupsLogs(long taskId)
        {
            return GetLogs(false, taskId);
        }

        private IList<IBackupLog> GetLogs(bool database, long taskId)
        {
            return Store.Read(s => ServerStore.Account(s, login).BackupLogs
                .Where(l => l.Database == database && l.TaskId == taskId)
                .Select(l => (IBackupLog)new BackupLog(l.TaskId, l.Time, l.Sid, l.Text))
                .ToList());
        }
    }
}
