/*
 * Declares a disposable handle held on one remote subtree, obtained from
 * AcquireSubtreeOperationLock. Through it the subtree's synchronization records are moved,
 * renamed, deleted, created or restored.
 */
using IBardCommon.Paths;
using IBardCoreStructure.FunctionalSubsystems.LocalDBManagement;
using IBardCoreStructure.FunctionalSubsystems.WorkingCopies;
using IBardCoreStructure.RemoteCommunication;
using System;

namespace IBardCoreStructure.HighLevelLogic.SynchronizationDatabaseWrapper
{
    public interface ISynchronizationDatabaseSubtreeHandle : IDisposable
    {
        IBardVisualRemotePath RemotePath { get; }
        /// <summary>
        /// MoveTo takes the target as another held handle. MoveToWithoutTargetLock takes only a
        /// path and holds no handle on the target.
        /// </summary>
        void MoveTo(ISynchronizationDatabaseSubtreeHandle other);
        void MoveToWithoutTargetLock(IBardVisualRemotePath newPath);
        void RenameTo(ISynchronizationDatabaseSubtreeHandle other);
        void RenameTo(ISynchronizationDatabaseSubtreeHandle other, IBardLocalPath otherLocalPath);
        void DeleteIfExists();
        /// <summary>
        /// The size, date and data position are nullable and may be left null.
        /// </summary>
        void Create(IBardLocalPath localPath, IFSInfo fsInfo, RemoteFileDescription description, bool twoWaySync, long? actualFilesize, long? actualDateModified, int? saveDataPosition, bool useVSS);
        void RestoreSynchronizationTo(IBardLocalPath localPath, ISynchronizationRoot newRoot);
    }
}
