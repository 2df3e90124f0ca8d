/*
 * Creates the three kinds of transfer task: an upload of a local element into a remote parent
 * under a given name, a download between a remote and a local path, and a download of one previous
 * version of a remote file. Each task gets a priority for the queue and an overwrite decision
 * provider that is consulted when its target already exists.
 */
using IBardCommon.Paths;
using IBardCoreStructure.FunctionalSubsystems.WorkingCopies;
using IBardCoreStructure.HighLevelLogic.GUI;
using IBardCoreStructure.RemoteCommunication;
using System;

namespace IBardCoreStructure.FunctionalSubsystems.TransferTasksManagement
{
    public interface ITransferTasksFactory
    {
        IUploadTransferTask CreateUploadTask(IBardLocalPath localPath, IFSInfo localInfo, IBardVisualRemotePath remoteParent, string remoteName, TransferAction action, AddItemEffect effect, IUploadOverwriteDecisionProvider overwriteProvider, RemoteFileDescription description, bool forceVSS, ITransferToken token, int priority, ITransferGroup group, DateTime created);
        IDownloadTransferTask CreateDownloadTask(IBardVisualRemotePath remotePath, IBardLocalPath localPath, IDownloadOverwriteDecisionProvider overwriteProvider, TransferAction action, int priority, GuiProviderContext guiCtx);
        ITransferTask CreateDownloadPreviousVersionTask(IRemoteFileVersionData version, IBardVisualRemotePath remotePath, IBardLocalPath localPath, IDownloadOverwriteDecisionProvider overwriteProvider, int priority, GuiProviderContext guiCtx);
    }
}
