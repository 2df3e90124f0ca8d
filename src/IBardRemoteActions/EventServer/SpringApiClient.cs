using IBardCoreStructure.RemoteCommunication;
using System;
using System.Collections.Generic;

namespace IBardRemoteActions.EventServer
{
    public class SpringApiClient
    {
        public ISharingOutside CreateSharingOutside(long fileId, string name) { throw new NotImplementedException(); }
        public ISharingOutside EditSharingOutside(ISharingOutside sharing) { throw new NotImplementedException(); }
        public void DeleteSharingOutside(long sharingOutsideId) { throw new NotImplementedException(); }
        public ISharingOutside GetSharingOutside(long fileId) { throw new NotImplementedException(); }
        public List<ISharingPrivileges> GetSharingInsideUsers(long fileId, object unknown) { throw new NotImplementedException(); }
        public IUserProfile GetUserProfile() { throw new NotImplementedException(); }
        public IPartnerProfile GetPartnerProfile() { throw new NotImplementedException(); }
        public void RefreshUserProfile() { throw new NotImplementedException(); }
        public void DeleteLogo() { throw new NotImplementedException(); }
        public void SetLogo(string fileName, byte[] bytes) { throw new NotImplementedException(); }
        public byte[] GetLogo() { throw new NotImplementedException(); }
        public IList<IBackupNotificationsSetting> GetDatabaseBackupNotifications(long taskId) { throw new NotImplementedException(); }
        public bool UpdateDatabaseBackupNotifications(long taskId, IEnumerable<IBackupNotificationsSetting> settings) { throw new NotImplementedException(); }
        public IList<IBackupNotificationsSetting> GetFileBackupNotifications(long taskId) { throw new NotImplementedException(); }
        public bool UpdateFileBackupNotifications(long taskId, IEnumerable<IBackupNotificationsSetting> settings) { throw new NotImplementedException(); }
        public IDailyNotificationsSetting GetDailyNotifications() { throw new NotImplementedException(); }
        public bool UpdateDailyNotifications(IDailyNotificationsSetting setting) { throw new NotImplementedException(); }
        public IList<IBackupLog> GetDatabaseBackupLogs(long taskId) { throw new NotImplementedException(); }
        public IList<IBackupLog> GetFileBackupsLogs(long taskId) { throw new NotImplementedException(); }
    }
}
