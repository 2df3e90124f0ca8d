using System;

namespace IBardCoreStructure.FunctionalSubsystems.TransferTasksManagement
{
    /// <summary>
    /// Valid from its creation until it is disposed or the manager's queue is cancelled.
    /// </summary>
    public class TransferToken : ITransferToken
    {
        private readonly Action<TransferToken> released;
        private volatile bool valid = true;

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
            if (valid)
            {
                valid = false;
                if (released != null)
                {
                    released(this);
                }
            }
        }
    }
}
