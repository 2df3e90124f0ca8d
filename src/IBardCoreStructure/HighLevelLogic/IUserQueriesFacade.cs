/*
 * Declares queries against the core: getting file-system handles from the user root, an
 * InternalPath or a remote path; checking existence and synchronization state; and fetching
 * special folders, file versions and queued user messages. It also declares two notifications
 * about sharing changes.
 */
using IBardCommon.Paths;
using IBardCoreStructure.FunctionalSubsystems.CachedFileSystem;
using IBardCoreStructure.HighLevelLogic.GUI;
using IBardCoreStructure.RemoteCommunication;
using System;
using System.Collections.Generic;

namespace IBardCoreStructure.HighLevelLogic
{
    public interface IUserQueriesFacade
    {
        IFileSystemHandle GetUserRootHandle();
        IFileSystemHandle ObtainFileSystemHandle(InternalPath idPath);
        IFileSystemHandle ObtainFileSystemHandle(IBardVisualRemotePath remotePath);
        IFileSystemHandle GetFileSystemHandle(IBardVisualRemotePath remotePath);
        bool IsExists(IBardVisualRemotePath remotePath);
        bool IsSynchronized(IBardLocalPath localPath);
        bool IsSynchronized(IBardVisualRemotePath remotePath);
        bool IsSynchronizedByMe(IBardVisualRemotePath remotePath);
        bool IsSynchronizationRoot(IBardVisualRemotePath remotePath);
        bool IsTwoWaySynchronizationRoot(IBardVisualRemotePath remotePath);
        TwoWayStatus GetTwoWayStatus(IBardVisualRemotePath remotePath);
        /// <summary>
        /// The nullable result allows for a file id that has no synchronization parent root.
        /// </summary>
        long? GetSynchronizationParentRootNode(long fileId);
        IBardVisualRemotePath GetSpecialFolder(SpecialFileType specialFileType, string parameter);
        /// <summary>
        /// Unlike the other queries here, this one takes a GUI context.
        /// </summary>
        ICollection<IRemoteFileVersionData> GetFileVersions(IBardVisualRemotePath remotePath, GuiProviderContext guiCtx);
        /// <summary>
        /// Returns an IUserMessage whose HasMessage says whether a message is present.
        /// </summary>
        IUserMessage GetNextUserMessage();
        void NotifySharingStatusChange(InternalPath idPath);
        void NotifyChangeInNotSharingParent(IBardVisualRemotePath path);
    }
}
