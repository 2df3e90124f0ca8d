using System;
using System.Threading;

namespace IBardCoreStructure.FunctionalSubsystems.TransferTasksManagement
{
    /// <summary>
    /// A task run at once, outside the queue, on its own thread.
    /// </summary>
    public class TransferSession : ITransferSession
    {
        private readonly ManualResetEvent ended = new ManualResetEvent(false);

        internal TransferSession(ITransferTask task)
        {
            Task = task;
        }

        public ITransferTask Task { get; private set; }

        internal void MarkEnded()
        {
            ended.Set();
        }

        public bool WaitForCompletion(TimeSpan timeout)
        {
            return ended.WaitOne(timeout);
        }
    }
}
