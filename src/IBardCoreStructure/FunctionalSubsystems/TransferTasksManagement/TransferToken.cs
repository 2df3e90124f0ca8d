using System;

namespace IBardCoreStructure.FunctionalSubsystems.TransferTasksManagement
{
    /// <summary>
    /// Valid from its creation until the manager's queue is cancelled; disposing it (once its tasks are queued) only releases it.
    /// </summary>
    public class TransferToken : ITransferToken
    {
        private readonly Action<TransferToken> released;
        private volatile bool valid = true;
        private bool disposed;

        internal TransferToken(Action<TransferToken> released)
        {
            this.released = released;
        }

        public bool IsValid
        {
            get { return valid; }
        }

        internal void Invalidate()
        {
            valid = false;
        }

        public void Dispose()
        {
            if (!disposed)
            {
                disposed = true;
                if (released != null)
                {
                    released(this);
                }
            }
        }
    }
}
