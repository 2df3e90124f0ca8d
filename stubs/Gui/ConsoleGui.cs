// Stand-in for the IBard WPF client (the GUI is not part of this program): writes each call with its
// arguments to the console and answers dialogs and path prompts with answers a caller can set.
using System;
using System.Collections.Generic;
using System.Linq;
using IBardCommon.Paths;
using IBardCoreStructure.FunctionalSubsystems.CachedFileSystem;
using IBardCoreStructure.FunctionalSubsystems.DatabaseBackup.Data;
using IBardCoreStructure.FunctionalSubsystems.TransferTasksManagement;
using IBardCoreStructure.HighLevelLogic;
using IBardCoreStructure.HighLevelLogic.GUI;
using IBardCoreStructure.RemoteCommunication;

namespace IBardGui
{
    public class ConsoleGui : IGui
    {
        private readonly List<string> calls = new List<string>();

        public ConsoleGui()
        {
            YesNoAnswer = YesNoDialogResult.Yes;
        }

        /// <summary>The answer to every yes/no question (yes until set)...</summary>
        public YesNoDialogResult YesNoAnswer { get; set; }

        /// <summary>...but for the answers queued here, given first, in order.</summary>
        public Queue<YesNoDialogResult> NextYesNoAnswers { get; } = new Queue<YesNoDialogResult>();

        /// <summary>The answer to "where to restore to" (none until set).</summary>
        public string PathToRestoreTo { get; set; }

        /// <summary>The answer to "which folder to move to" (none until set).</summary>
        public SelectAddResponse FolderToMoveTo { get; set; }

        /// <summary>Every call so far, one line each, as written to the console.</summary>
        public IList<string> Calls
        {
            get { lock (calls) return calls.ToList(); }
        }

        private void Write(string call, params object[] arguments)
        {
            string line = call + "(" + string.Join(", ", arguments.Select(a => a == null ? "null" : a.ToString())) + ")";
            lock (calls)
            {
                calls.Add(line);
            }
            Console.WriteLine("GUI: " + line);
        }

        public void ShowMessage(string message)
        {
            Write("ShowMessage", message);
        }

        public void ShowErrorMessage(Exception exception)
        {
            Write("ShowErrorMessage", exception.Message);
        }

        public void PostBackgroundMessage(Exception exception, CollectedError.Subsystem subsystem = CollectedError.Subsystem.Backup)
        {
            Write("PostBackgroundMessage", exception.Message, subsystem);
        }

        public void PostUserMessage(CollectedError error)
        {
            Write("PostUserMessage", error.Message);
        }

        public YesNoDialogResult ShowYesNoDialog(string question)
        {
            Write("ShowYesNoDialog", question);
            lock (NextYesNoAnswers)
            {
                return NextYesNoAnswers.Count > 0 ? NextYesNoAnswers.Dequeue() : YesNoAnswer;
            }
        }

        public void ShowUserMessagesWindow(IUserMessage message)
        {
            Write("ShowUserMessagesWindow", message);
        }

        public bool IsValidWindowsHandle(IntPtr handle)
        {
            return false;
        }

        public void ForceRefreshIBardWindow(IntPtr handle)
        {
            Write("ForceRefreshIBardWindow", handle);
        }

        public void ShowOverwriteBlockingElements(IEnumerable<IBardVisualRemotePath> blockingRoots)
        {
            Write("ShowOverwriteBlockingElements", string.Join("; ", blockingRoots.Select(p => p.FullPath)));
        }

        public void ShowDatabaseBackupWizardWindow(DBBackupData data)
        {
            Write("ShowDatabaseBackupWizardWindow", data);
        }

        public string GetPathToRestoreTo(IBardVisualRemotePath suggestedRoot = null)
        {
            Write("GetPathToRestoreTo", suggestedRoot == null ? null : suggestedRoot.FullPath);
            return PathToRestoreTo;
        }

        public SelectAddResponse ShowSelectFolderToMoveGui()
        {
            Write("ShowSelectFolderToMoveGui");
            return FolderToMoveTo;
        }

        public void ShowNewQuickDownloadGui(ITransferSession session)
        {
            Write("ShowNewQuickDownloadGui", session);
        }

        public void ShowItemSharingGui(IShareElementActions sharingActions)
        {
            Write("ShowItemSharingGui", sharingActions.SharingElement.Name);
        }

        public void OpenBrowser(string url)
        {
            Write("OpenBrowser", url);
        }

        public ITaskCompletionProcessRunner GetNewTaskCompletionProcessRunner(string localPath)
        {
            Write("GetNewTaskCompletionProcessRunner", localPath);
            return new ConsoleTaskCompletionProcessRunner(this, localPath);
        }

        public void ShowFilePropertiesForm(IBardVisualRemotePath remotePath, IFileSystemElement element, ICollection<IRemoteFileVersionData> versions = null)
        {
            Write("ShowFilePropertiesForm", remotePath.FullPath, element.Name, versions == null ? 0 : versions.Count);
        }

        public void ShowPermissionsForm(IFileSystemHandle handle)
        {
            Write("ShowPermissionsForm", handle.GetRemotePath().FullPath);
        }

        private sealed class ConsoleTaskCompletionProcessRunner : ITaskCompletionProcessRunner
        {
            private readonly ConsoleGui gui;
            private readonly string localPath;

            public ConsoleTaskCompletionProcessRunner(ConsoleGui gui, string localPath)
            {
                this.gui = gui;
                this.localPath = localPath;
            }

            public void AttachTo(ITransferTask task)
            {
                task.Updated += (sender, e) => gui.Write("TaskEnded", localPath, e.Task.Status);
            }
        }
    }
}
