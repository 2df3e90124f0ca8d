// Stand-in for the IBard service (its web services, Spring API, rsync server and sign-in):
// the plain records of the service's state, kept with BinaryFormatter in the server folder.
using IBardCoreStructure.FunctionalSubsystems.CachedFileSystem;
using IBardCoreStructure.FunctionalSubsystems.Crypt;
using System;
using System.Collections.Generic;

namespace IBardService
{
    [Serializable]
    internal class ServerState
    {
        /// <summary>The id under which every login sees its own user folder; no stored element has it.</summary>
        public const long UserFolderId = 5;

        public long NextId = UserFolderId + 1;
        public List<AccountRecord> Accounts = new List<AccountRecord>();
        public List<ElementRecord> Elements = new List<ElementRecord>();
        public List<SyncRootRecord> Roots = new List<SyncRootRecord>();
        public List<SharingOutsideRecord> SharingsOutside = new List<SharingOutsideRecord>();
        public string UrlsBase = "https://www.ibard.com";

        /// <summary>The stored id of the user folder of the login served now (set by SeenBy); not kept.</summary>
        [NonSerialized]
        public long Home;

        public long NewId()
        {
            return NextId++;
        }

        /// <summary>The state as the login sees it: UserFolderId stands for its own user folder.</summary>
        public ServerState SeenBy(string login)
        {
            Home = ServerStore.Account(this, login).UserFolderId;
            return this;
        }

        /// <summary>The stored id of an id that the login served now gives.</summary>
        public long Stored(long id)
        {
            return id == UserFolderId ? Home : id;
        }

        /// <summary>The id under which the login served now sees a stored id.</summary>
        public long Seen(long id)
        {
            return id == Home ? UserFolderId : id;
        }
    }

    [Serializable]
    internal class AccountRecord
    {
        public string Login;
        public string Email;
        public string Secret;
        public DateTime Created;
        public bool IsPaid;
        public int DatabaseBackupsAllowed;
        public string ParentLogin;
        public long UserFolderId;
        public List<string> Groups = new List<string>();
        public byte[] Avatar;
        public DateTime AvatarModified;
        public string LogoName;
        public byte[] Logo;
        public bool AllowRemoteLogout;
        public List<ComputerNameRecord> ComputerNames = new List<ComputerNameRecord>();
        public List<ScheduleRecord> Schedules = new List<ScheduleRecord>();
        public List<NotificationsRecord> Notifications = new List<NotificationsRecord>();
        public DailyNotificationsSetting DailyNotifications;
        public List<BackupLogRecord> BackupLogs = new List<BackupLogRecord>();
        public List<UserMessage> Messages = new List<UserMessage>();
        public List<TextRecord> Suggestions = new List<TextRecord>();
        public List<TextRecord> Reports = new List<TextRecord>();
        public List<TextRecord> Invitations = new List<TextRecord>();

        /// <summary>A subuser is not an admin.</summary>
        public bool IsAdmin
        {
            get { return ParentLogin == null; }
        }
    }

    [Serializable]
    internal class ElementRecord
    {
        public long Id;
        public string Name;
        public long? ParentId;
        public bool IsFolder;
        public string Owner;
        public DateTime CreationTime;
        public DateTime LastWriteTime;
        public long Revision;
        public long Size;
        public EncryptionType Encryption;
        public bool IsVersioned;
        public bool IsDamaged;
        public SpecialFileType? Special;
        public string GroupName;
        public bool GroupRead;
        public bool GroupWrite;
        public bool OthersRead;
        public bool OthersWrite;
        public List<VersionRecord> Versions = new List<VersionRecord>();
        public List<ShareRecord> Shares = new List<ShareRecord>();
    }

    [Serializable]
    internal class VersionRecord
    {
        public long Id;
        public DateTime CreationTime;
        public DateTime LastWriteTime;
        public long Size;
    }

    [Serializable]
    internal class ShareRecord
    {
        public string UserLogin;
        public bool Read;
        public bool Write;
    }

    [Serializable]
    internal class SharingOutsideRecord
    {
        public long Id;
        public long FileId;
        public string Name;
        public string Link;
        public DateTime Created;
    }

    [Serializable]
    internal class SyncRootRecord
    {
        public string Login;
        public long FolderId;
        public string Sid;
        public string ScheduleName;
        public bool TwoWay;
        public bool IsDatabaseRoot;
    }

    [Serializable]
    internal class ScheduleRecord
    {
        public string Name;
        public string Xml;
        public string Type;
    }

    [Serializable]
    internal class ComputerNameRecord
    {
        public string Sid;
        public string Name;
    }

    [Serializable]
    internal class NotificationsRecord
    {
        public bool Database;
        public long TaskId;
        public List<BackupNotificationsSetting> Settings = new List<BackupNotificationsSetting>();
    }

    [Serializable]
    internal class BackupLogRecord
    {
        public long TaskId;
        public bool Database;
        public DateTime Time;
        public string Sid;
        public string Text;
    }

    [Serializable]
    internal class TextRecord
    {
        public DateTime Time;
        public string Text;
        public string Detail;
    }
}
