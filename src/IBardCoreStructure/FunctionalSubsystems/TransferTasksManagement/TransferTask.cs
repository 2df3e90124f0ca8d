using IBardCommon.Paths;
using System;
using Utils;

namespace IBardCoreStructure.FunctionalSubsystems.TransferTasksManagement
{
    /// <summary>
    /// A transfer the manager runs once: Waiting, then InProgress, then Completed, Failed or Cancelled.
    /// Each change of status raises Updated.
    /// </summary>
    public abstract class TransferTask : ITransferTask
    {
        private readonly object statusLock = new object();
        private readonly ILoggedUserContext loggedUserContext;
        private TransferStatus status = TransferStatus.Waiting;

        protected TransferTask(IBardVisualRemotePath remotePath, IBardLocalPath localPath, int priority, ILoggedUserContext loggedUserContext)
        {
            RemotePath = remotePath;
            LocalPath = localPath;
            Priority = priority;
            this.loggedUserContext = loggedUserContext;
        }

        public event EventHandler<TransferTaskUpdatedEventArgs> Updated;

        public IBardVisualRemotePath RemotePath { get; protected set; }

        public IBardLocalPath LocalPath { get; protected set; }

        public int Priority { get; private set; }

        public TransferStatus Status
        {
            get
            {
                lock (statusLock)
                {
                    return status;
                }
            }
        }

        /// <summary>
        /// Why the task failed; null otherwise.
        /// </summary>
        public Exception Error { get; private set; }

        protected ILoggedUserContext LoggedUserContext
        {
            get { return loggedUserContext; }
        }

        /// <summary>
        /// Runs the transfer on the calling thread, unless it already ran or was cancelled.
        /// </summary>
        internal void Run()
        {
            if (!ChangeStatus(TransferStatus.Waiting, TransferStatus.InProgress))
            {
                return;
            }
            TransferStatus result;
            try
            {
                result = Transfer() ? TransferStatus.Completed : TransferStatus.Cancelled;
            }
            catch (Exception ex)
            {
                Error = ex;
                Logger.WriteException(loggedUserContext, ex);
                result = TransferStatus.Failed;
            }
            ChangeStatus(TransferStatus.InProgress, result);
        }

        /// <summary>
        /// Cancels the task if it has not started yet.
        /// </summary>
        internal bool Cancel()
        {
            return ChangeStatus(TransferStatus.Waiting, TransferStatus.Cancelled);
        }

        /// <summary>
        /// Moves the bytes. Returns false when nothing was transferred on purpose (cancelled, or the user declined to overwrite).
        /// </summary>
        protected abstract bool Transfer();

        private bool ChangeStatus(TransferStatus from, TransferStatus to)
        {
            lock (statusLock)
            {
                if (status != from)
                {
                    return false;
                }
                status = to;
            }
            EventHandler<TransferTaskUpdatedEventArgs> handler = Updated;
            if (handler != null)
            {
                foreach (EventHandler<TransferTaskUpdatedEventArgs> single in handler.GetInvocationList())
                {
                    try
                    {
                        single(this, new TransferTaskUpdatedEventArgs { Task = this });
                    }
                    catch (Exception ex)
                    {
                        Logger.WriteException(loggedUserContext, ex);
                    }
                }
            }
            return true;
        }

        public override string ToString()
        {
            return string.Format("{0} {1} <-> {2} ({3})", GetType().Name, RemotePath, LocalPath, Status);
        }
    }
}
