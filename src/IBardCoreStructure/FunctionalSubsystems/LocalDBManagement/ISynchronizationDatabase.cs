/*
 * Contract for the agent's local synchronization state. It covers task roots that map a local
 * folder to a remote target, the elements recorded under them, renames and moves of recorded
 * subtrees, and per-root filter, schedule, credentials and database ids. It also covers schedules
 * with their triggers and a separate list of BaseScheduleData. Several mutating members take an
 * IDatabaseLock argument. The interface extends ILockableDatabase and IDisposable.
 */
using IBardCoreStructure.TaskScheduler;
using IBardCommon.Paths;
using IBardCoreStructure.DataElements;
using IBardCoreStructure.FunctionalSubsystems.DatabaseBackup;
using IBardCoreStructure.FunctionalSubsystems.WorkingCopies;
using IBardCoreStructure.RemoteCommunication;
using System;
using System.Collections.Generic;

namespace IBardCoreStructure.FunctionalSubsystems.LocalDBManagement
{
    public interface ISynchronizationDatabase : ILockableDatabase, IDisposable
    {
        /// <summary>
        /// In SynchronizationDatabase the recorded element's local path wins; otherwise the path is
        /// derived from the deepest root holding remotePath, and ElementNotFoundException is thrown
        /// when no root does.
        /// </summary>
        IBardLocalPath GetLocalPath(IBardVisualRemotePath remotePath);
        /// <summary>
        /// The local overload treats ignored records as not synchronized. The remote overload only
        /// sees non-ignored records, because ignored ones are left out of the remote lookup.
        /// </summary>
        bool IsSynchronized(IBardLocalPath localPath);
        bool IsSynchronized(IBardVisualRemotePath remotePath);
        bool IsIgnored(IBardLocalPath localPath);
        bool FileExistsInDatabase(IBardLocalPath localPath);
        bool FileExistsInDatabase(IBardVisualRemotePath remotePath);
        bool FolderExistsInDatabase(IBardVisualRemotePath remotePath);
        /// <summary>
        /// The element as IRemoteElement, or null when the local path is not recorded.
        /// </summary>
        IRemoteElement GetFileData(IBardLocalPath localPath);
        /// <summary>
        /// Both overloads return null for an unrecorded path instead of throwing; each call builds
        /// a new object.
        /// </summary>
        ISynchronizedElement GetElementData(IBardLocalPath localPath);
        ISynchronizedElement GetElementData(IBardVisualRemotePath remotePath);
        bool TryGetElementData(IBardLocalPath localPath, out ISynchronizedElement element);
        bool TryGetElementData(IBardVisualRemotePath remotePath, out ISynchronizedElement element);
        /// <summary>
        /// In SynchronizationDatabase, the record at remotePath gives a local folder, and every
        /// record at or below that folder goes into the snapshot; an unknown path gives an empty
        /// cache.
        /// </summary>
        IElementsCache GetAllElementBelowCached(IBardVisualRemotePath remotePath, bool flag);
        ICollection<ISynchronizationRoot> GetRootElements();
        ISynchronizationRoot GetRootNode(IBardLocalPath localPath);
        bool TryToGetRootNode(IBardVisualRemotePath remotePath, out ISynchronizationRoot root);
        /// <summary>
        /// Both overloads pick the deepest root holding the path and throw ElementNotFoundException
        /// when none does.
        /// </summary>
        ISynchronizationRoot FindParentRootNode(IBardLocalPath localPath);
        ISynchronizationRoot FindParentRootNode(IBardVisualRemotePath remotePath);
        ICollection<ISynchronizationRoot> GetSynchronizationRootChildren(IBardVisualRemotePath remotePath);
        /// <summary>
        /// In SynchronizationDatabase, a root already at localPath is replaced together with the
        /// records below it, and the new root and every file and folder under fsInfo are then
        /// recorded.
        /// </summary>
        void AddToSynchronizationAsRoot(IBardLocalPath localPath, IBardVisualRemotePath remotePath, IFSInfo fsInfo, RemoteFileDescription description, bool forceVSS, LastTransferStatus status, DateTime lastTransfer, long? ancestorId, long? scheduleId, int? saveDataPosition, bool twoWaySync);
        /// <summary>
        /// A root is removed with all its records; any other element is kept but marked ignored,
        /// and what lay below it is dropped.
        /// </summary>
        void RemoveFromSynchronization(IBardLocalPath localPath, IDatabaseLock dbLock);
        void RemoveFromSynchronization(IBardVisualRemotePath remotePath);
        ICollection<ISynchronizedElement> GetChildElements(IBardLocalPath folderPath);
        void ForgetElement(IBardLocalPath localPath);
        /// <summary>
        /// Brings an ignored element back, updates a recorded one, or adds one a root holds,
        /// setting its remote path, status and modification date.
        /// </summary>
        void TurnOnSynchronizationOnIgnoredElement(IBardLocalPath localPath, IBardVisualRemotePath remotePath, LastTransferStatus status, DateTime lastTransfer);
        void SetMinimalModificationDateForSubtree(IBardVisualRemotePath remotePath, IDatabaseLock dbLock);
        /// <summary>
        /// MoveSynchronizedFiles and RenameUnsynchronizedFiles only rewrite remote paths, as
        /// UpdateSubtreeRemotePaths does; RenameSynchronizedFiles also moves the local paths onto
        /// newLocalPath.
        /// </summary>
        void MoveSynchronizedFiles(IBardVisualRemotePath from, IBardVisualRemotePath to);
        void RenameUnsynchronizedFiles(IBardVisualRemotePath from, IBardVisualRemotePath to);
        void RenameSynchronizedFiles(IBardVisualRemotePath from, IBardVisualRemotePath to, IBardLocalPath newLocalPath);
        void UpdateSubtreeRemotePaths(IBardVisualRemotePath from, IBardVisualRemotePath to);
        /// <summary>
        /// These setters match the root by its local path and throw when it is not a recorded root.
        /// </summary>
        void UpdateCredentialsId(ISynchronizationRoot root, int? credentialsId, IDatabaseLock dbLock);
        void UpdateTaskDatabaseID(ISynchronizationRoot root, long? databaseId, IDatabaseLock dbLock);
        IFilter GetDefaultFilter();
        IFilter GetFilter(IDatabaseServerTask serverTask);
        void SetFilter(ISynchronizationRoot root, long filterId);
        void SetSchedule(ISynchronizationRoot root, long scheduleId);
        /// <summary>
        /// Schedule and trigger lookups by an unknown id throw DBScheduleNotFoundException or
        /// DBTriggerNotFoundException. GetTriggerIdsForSchedule instead returns an empty array, and
        /// TriggerExists returns false.
        /// </summary>
        string GetScheduleName(long scheduleId);
        long GetScheduleIdByTriggerId(long triggerId);
        Schedule GetSchedule(long scheduleId);
        IScheduleDescriptor[] GetSchedulesDescriptors();
        void AddOrUpdateSchedule(Schedule schedule, IDatabaseLock dbLock);
        void DeleteSchedule(long scheduleId);
        long[] GetTriggerIdsForSchedule(long scheduleId);
        Trigger GetTriggerById(long triggerId);
        bool TriggerExists(long triggerId);
        void DeleteTrigger(long triggerId, IDatabaseLock dbLock);
        /// <summary>
        /// A second schedule list of BaseScheduleData, kept apart from the Schedule objects above.
        /// </summary>
        ICollection<BaseScheduleData> GetAllSchedules();
        void RemoveSchedule(BaseScheduleData scheduleData);
    }
}
