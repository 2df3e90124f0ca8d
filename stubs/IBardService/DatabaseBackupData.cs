// Stand-in for the IBard service (its web services, Spring API, rsync server and sign-in):
// what it knows of the SQL Server database backups stored in the account's database backups folder.
using IBardCoreStructure.RemoteCommunication.QueryResponses;
using System;
using System.Collections.Generic;

namespace IBardService
{
    public class RemoteDatabaseFileData : IRemoteDatabaseFileData
    {
        public long FileId { get; internal set; }
        public string FileName { get; internal set; }
        public long BackupId { get; internal set; }
        public string ServerName { get; internal set; }
        public string DatabaseName { get; internal set; }
        public long Size { get; internal set; }
        public DateTime BackupTime { get; internal set; }
    }

    public class RemoteDatabaseBackupDetails : IRemoteDatabaseBackupDetails
    {
        public long BackupId { get; internal set; }
        public string ServerName { get; internal set; }
        public string DatabaseName { get; internal set; }
        public IList<RemoteDatabaseFileData> Files { get; internal set; }
    }

    public class RemoteDBBackupDetail : IRemoteDBBackupDetail
    {
        public long BackupId { get; internal set; }
        public string ServerName { get; internal set; }
        public string DatabaseName { get; internal set; }
        public int FilesCount { get; internal set; }
        public DateTime? LastBackupTime { get; internal set; }
        public long TotalSize { get; internal set; }
    }
}
