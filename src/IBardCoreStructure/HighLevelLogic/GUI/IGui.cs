/*
 * Declares the user-facing operations the core calls on the GUI: plain and error messages,
 * background posts, yes/no questions, pickers for folders and restore paths, and windows for
 * transfers, sharing, properties, permissions and database backup. Callers get an implementation
 * from IGuiDispatcher for each GuiProviderContext.
 */
using IBardCommon.Paths;
using IBardCoreStructure.FunctionalSubsystems.CachedFileSystem;
using IBardCoreStructure.FunctionalSubsystems.DatabaseBackup.Data;
using IBardCoreStructure.FunctionalSubsystems.TransferTasksManagement;
using IBardCoreStructure.RemoteCommunication;
using System;
using System.Collections.Generic;

namespace IBardCoreStructure.HighLevelLogic.GUI
{
    public interface IGui
    {
        void ShowMessage(string message);
        void ShowErrorMessage(Exception exception);
        /// <summary>
        /// Subsystem defaults to Backup, so a caller that omits it tags the message as a Backup
        /// one.
        /// </summary>
        void PostBackgroundMessage(Exception exception, CollectedError.Subsystem subsystem = CollectedError.Subsystem.Backup);
        void PostUserMessage(CollectedError error);
        YesNoDialogResult ShowYesNoDialog(string question);
        void ShowUserMessagesWindow(IUserMessage message);
        bool IsValidWindowsHandle(IntPtr handle);
        void ForceRefreshIBardWindow(IntPtr handle);
        void ShowOverwriteBlockingElements(IEnumerable<IBardVisualRemotePath> blockingRoots);
        void ShowDatabaseBackupWizardWindow(DBBackupData data);
        /// <summary>
        /// suggestedRoot may be omitted and then defaults to null.
        /// </summary>
        string GetPathToRestoreTo(IBardVisualRemotePath suggestedRoot = null);
        SelectAddResponse ShowSelectFolderToMoveGui();
        void ShowNewQuickDownloadGui(ITransferSession session);
        void ShowItemSharingGui(IShareElementActions sharingActions);
        void OpenBrowser(string url);
        /// <summary>
        /// Returns a fresh runner, built from a local path string, that is then attached to
        /// transfer tasks through AttachTo.
        /// </summary>
        ITaskCompletionProcessRunner GetNewTaskCompletionProcessRunner(string localPath);
        /// <summary>
        /// versions defaults to null when the caller has no list of versions to pass.
        /// </summary>
        void ShowFilePropertiesForm(IBardVisualRemotePath remotePath, IFileSystemElement element, ICollection<IRemoteFileVersionData> versions = null);
        void ShowPermissionsForm(IFileSystemHandle handle);
    }
}
