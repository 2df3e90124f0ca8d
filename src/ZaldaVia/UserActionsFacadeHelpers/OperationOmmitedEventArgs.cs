using System;

namespace ZaldaVia.UserActionsFacadeHelpers
{
    /// <summary>
    /// This class holds informaion about an occurance of the <see cref="LongOperationWorker"/> that happens when a worker
    /// is requested but other operation is in progress and <see cref="BaseOperationWorker.EnableOperationOmmitedEvent"/> 
    /// is true. 
    /// </summary>
    public partial class OperationOmmitedEventArgs : EventArgs
    {
        /// <summary>
        /// Holds reference to the operation thata was omitted
        /// </summary>
        public Action OmmitedAction
        {
            get { return _ommitedAction; }
        }

        /// <summary>
        /// Stores the action that was requested while the worker was busy, exposed read-only
        /// through OmmitedAction.
        /// </summary>
        private void SetEventArgs(Action action)
        {
            _ommitedAction = action;
        }

        private Action _ommitedAction;
    }
}
