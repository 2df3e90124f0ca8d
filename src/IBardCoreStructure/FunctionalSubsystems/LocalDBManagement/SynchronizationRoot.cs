/*
 * Holds one backup task root as read from the synchronization database: the local source, the
 * remote target, the sync direction, and the ids of its schedule, filter and credentials plus its
 * DatabaseID. Only DatabaseID and CredentialsId can change after construction. Accept passes the
 * root to a BackupTaskVisitor's Visit.
 */
using IBardCommon.Paths;
using IBardCoreStructure.TaskScheduler;
using System;

namespace IBardCoreStructure.FunctionalSubsystems.LocalDBManagement
{
    /// <summary>
    /// A task root as the synchronization database returns it (a snapshot; changes go through the database).
    /// </summary>
    [Serializable]
    public class SynchronizationRoot : ISynchronizationRoot
    {
        public SynchronizationRoot(IBardLocalPath localPath, IBardVisualRemotePath targetRemotePath, bool twoWaySync, long scheduleId, long filterId, long? databaseId, int? credentialsId)
        {
            LocalPath = localPath;
            TargetRemotePath = targetRemotePath;
            TwoWaySync = twoWaySync;
            ScheduleID = scheduleId;
            FilterId = filterId;
            DatabaseID = databaseId;
            CredentialsId = credentialsId;
        }

        public IBardLocalPath LocalPath { get; private set; }
        public IBardVisualRemotePath TargetRemotePath { get; private set; }
        public bool TwoWaySync { get; private set; }
        public long ScheduleID { get; private set; }
        public long FilterId { get; private set; }
        /// <summary>
        /// Unlike the other values, this one and CredentialsId have public setters, so they can
        /// change after the object is built.
        /// </summary>
        public long? DatabaseID { get; set; }
        public int? CredentialsId { get; set; }

        public string Name
        {
            get
            {
                string name = LocalPath.GetFileName();
                // Falls back to the full path when the local path yields a null or empty file
                // name, so Name is empty only if FullPath is.
                return string.IsNullOrEmpty(name) ? LocalPath.FullPath : name;
            }
        }

        public void Accept(BackupTaskVisitor visitor)
        {
            visitor.Visit(this);
        }
    }
}
