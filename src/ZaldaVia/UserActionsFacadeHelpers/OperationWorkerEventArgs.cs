using System;

namespace ZaldaVia.UserActionsFacadeHelpers
{
    /// <summary>
    /// Arguments to the event which is raised by a particular instance of <see cref="BaseOperationWorker"/>
    /// when it is done
    /// </summary>
    public partial class OperationWorkerEventArgs : EventArgs
    {
        private Exception _exception;

        /// <summary>
        /// The exception that occured during work. Null if anything went smooth
        /// </summary>
        public Exception Exception
        {
            get { return _exception; }
        }

        private void SetEventArgs(Exception exception)
        {
            _exception = exception;
        }

        /// <summary>
        /// True if <see cref="Exception"/> is not null
        /// </summary>
        public bool ExceptionThrown
        {
            get
            {
                // Derived from Exception rather than stored, so the two properties always agree.
                return Exception != null;
            }
        }
    }
}
