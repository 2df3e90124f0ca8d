// Stand-in for the IBard service (its web services, Spring API, rsync server and sign-in):
// the answers and settings it exchanges with the agent (data holders).
using IBardCoreStructure.HighLevelLogic;
using IBardCoreStructure.RemoteCommunication;
using IBardCoreStructure.RemoteCommunication.CSM;
using IBardCoreStructure.RemoteCommunication.QueryResponses;
using IBardCommon;
using System;
using System.Collections.Generic;

namespace IBardService
{
    [Serializable]
    public class UserMessage : IUserMessage
    {
        public UserMessage(string from, string text, DateTime time)
        {
            From = from;
            Text = text;
            Time = time;
        }

        public string From { get; private set; }
        public string Text { get; private set; }
        public DateTime Time { get; private set; }

        public bool HasMessage
        {
            get { return Text != null; }
        }
    }

    [Serializable]
    public class BackupNotificationsSetting : IBackupNotificationsSetting
    {
        public BackupNotificationsSetting(string kind, bool enabled, string recipients)
        {
            Kind = kind;
            Enabled = enabled;
            Recipients = recipients;
        }

        public string Kind { get; private set; }
        public bool Enabled { get; private set; }
        public string Recipients { get; private set; }
    }

    [Serializable]
    public class DailyNotificationsSetting : IDailyNotificationsSetting
    {
        public DailyNotificationsSetting(bool enabled, int hour, string recipients)
        {
            Enabled = enabled;
            Hour = hour;
            Recipients = recipients;
        }

        public bool Enabled { get; private set; }
        public int Hour { get; private set; }
        public string Recipients { get; private set; }
    }

    public class BackupLog : IBackupLog
    {
        public BackupLog(long taskId, DateTime time, string sid, string text)
        {
            TaskId = taskId;
            Time = time;
            Sid = sid;
            Text = text;
        }

        public long TaskId { get; private set; }
        public DateTime Time { get; private set; }
        public string Sid { get; private set; }
        public string Text { get; private set; }
    }

    public class Avatar : IAvatar
    {
        public Avatar(byte[] bytes, int size, DateTime lastModified)
        {
            Bytes = bytes;
            Size = size;
            LastModified = lastModified;
        }

        public byte[] Bytes { get; private set; }
        public int Size { get; private set; }
        public DateTime LastModified { get; private set; }
    }

    public class Account : IAccount
    {
        public string Login { get; internal set; }
        public string Email { get; internal set; }
        public UserType UserType { get; internal set; }
        public bool IsAdmin { get; internal set; }
        public bool IsPaid { get; internal set; }
        public long UsedSpace { get; internal set; }
        public int FilesCount { get; internal set; }
        public DateTime Created { get; internal set; }
    }

    public class UserProfile : IUserProfile
    {
        public string Login { get; set; }
        public string Email { get; internal set; }
    }

    public class PartnerProfile : IPartnerProfile
    {
        public string Login { get; internal set; }
        public string LogoName { get; internal set; }
        public int SubusersCount { get; internal set; }
    }

    public class CSMProfile : ICSMProfile
    {
        public string Login { get; internal set; }
        public string Email { get; internal set; }
        public DateTime Created { get; internal set; }
    }

    public class RemoteUserSettings : IRemoteUserSettings
    {
        public bool AllowRemoteLogout { get; internal set; }
        public IDictionary<string, string> ComputerNames { get; internal set; }
    }

    public class SharingOutside : ISharingOutside
    {
        public SharingOutside(long id, long fileId, string name, string link)
        {
            Id = id;
            FileId = fileId;
            Name = name;
            Link = link;
        }

        public long Id { get; private set; }
        public long FileId { get; private set; }
        public string Name { get; set; }
        public string Link { get; private set; }
    }

    public class Urls : IURLs
    {
        public string AutoLoginURL { get; internal set; }
        public string DBScheduleNotEfficientURL { get; internal set; }
    }

    public class SharingPrivileges : ISharingPrivileges
    {
        public SharingPrivileges(string userLogin, bool readPrivilege, bool writePrivilege)
        {
            UserLogin = userLogin;
            ReadPrivilege = readPrivilege;
            WritePrivilege = writePrivilege;
        }

        public string UserLogin { get; private set; }
        public bool ReadPrivilege { get; private set; }
        public bool WritePrivilege { get; private set; }
    }

    public class FilePermissions : IFilePermissions
    {
        public string Owner { get; internal set; }
        public bool IsOwner { get; internal set; }
        public string GroupName { get; internal set; }
        public bool GroupRead { get; internal set; }
        public bool GroupWrite { get; internal set; }
        public bool OthersRead { get; internal set; }
        public bool OthersWrite { get; internal set; }
    }

    public class CachedItem<T> : ICachedItem<T>
    {
        private readonly Func<T> fetch;
        private readonly object sync = new object();
        private T value;
        private bool fetched;

        public CachedItem(Func<T> fetch)
        {
            this.fetch = fetch;
        }

        public T Value
        {
            get
            {
                lock (sync)
                {
                    if (!fetched)
                    {
                        value = fetch();
                        fetched = true;
                    }
                    return value;
                }
            }
        }

        public void ForceRefresh()
        {
            T fresh = fetch();
            lock (sync)
            {
                value = fresh;
                fetched = true;
            }
        }
    }
}
