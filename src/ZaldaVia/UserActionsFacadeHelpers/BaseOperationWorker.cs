using System;
using Utils;

namespace ZaldaVia.UserActionsFacadeHelpers
{
    /// <summary>
    /// Underlying basic implementation of the ILongOperationWorker interface
    /// </summary>
    public abstract class BaseOperationWorker : ILongOperationWorker
    {
        /// <summary>
        /// An event that is fired when work is assigned to this OperationWorker
        /// </summary>
        public event EventHandler<EventArgs> LongTaskStart
        {
            add { _longTaskStartEvents.AddHandler(value); }
            remove { _longTaskStartEvents.RemoveHandler(value); }
        }

        /// <summary>
        /// Raises the event that signals that this object has started its work
        /// </summary>
        protected void OnLongTaskStart()
        {
            _longTaskStartEvents.Raise(this, EventArgs.Empty);
        }

        /// <summary>
        /// Subscriptions live in this wrapper instead of a plain event field, so adding, removing
        /// and raising all go through one object.
        /// </summary>
        private readonly ThreadSafeEventWrapper<EventArgs> _longTaskStartEvents = new ThreadSafeEventWrapper<EventArgs>();

        /// <summary>
        /// An event that is fired when work has finished
        /// </summary>
        public event EventHandler<OperationWorkerEventArgs> LongTaskEnded
        {
            add { _longTaskEndEvents.AddHandler(value); }
            remove { _longTaskEndEvents.RemoveHandler(value); }
        }

        /// <summary>
        /// Raises the LongTaskEnded event
        /// </summary>
        /// <param name="ex">The exception that was encountered, or null if anything goes accordingly</param>
        protected void OnLongTaskEnd(Exception ex)
        {
            // A new arguments object is built for every raise; a null exception tells handlers the
            // work finished without throwing.
            _longTaskEndEvents.Raise(this, new OperationWorkerEventArgs(ex));
        }

        private ThreadSafeEventWrapper<OperationWorkerEventArgs> _longTaskEndEvents = new ThreadSafeEventWrapper<OperationWorkerEventArgs>();

        /// <summary>
        /// An event that is fired when work is requested and <see cref="ILongOperationWorker.LongOperationInProgress"/> is true
        /// and <see cref="EnableOperationOmmitedEvent"/> is true
        /// </summary>
        public event EventHandler<OperationOmmitedEventArgs> OperationOmmited
        {
            add { _operationOmmittedEvents.AddHandler(value); }
            remove { _operationOmmittedEvents.RemoveHandler(value); }
        }

        private readonly ThreadSafeEventWrapper<OperationOmmitedEventArgs> _operationOmmittedEvents = new ThreadSafeEventWrapper<OperationOmmitedEventArgs>();

        private bool _enableOperationOmmittedEvent;

        /// <summary>
        /// If this flag is set, turns on the specialized event wich is fired when a task is requested
        /// while another is in progress and this behaviour is unacceptable 
        /// </summary>
        public virtual bool EnableOperationOmmitedEvent
        {
            get { return _enableOperationOmmittedEvent; }
            set { _enableOperationOmmittedEvent = value; }
        }

        /// <summary>
        /// Raises the OperationOmmited event
        /// </summary>
        protected void OnOperationOmmited(Action action)
        {
            // The flag is checked here, so derived classes may call this unconditionally and
            // nothing is raised while the flag is off.
            if (EnableOperationOmmitedEvent)
                _operationOmmittedEvents.Raise(this, new OperationOmmitedEventArgs(action));
        }

        private bool _logWhenAborted;

        /// <summary>
        /// Defines whether or not internal logging should take place when work is canceled
        /// Only has effect if <see cref="ILongOperationWorker.LongOperationInProgress"/> is true
        /// </summary>
        public virtual bool LogWhenAborted
        {
            get { return _logWhenAborted; }
            set { _logWhenAborted = value; }
        }



        private Exception _operationException;

        /// <summary>
        /// Holds the exception that might have been thrown during a long operation
        /// </summary>
        public Exception OperationException
        {
            get { return _operationException; }
            // Only derived classes can set this; subscribers read it through the property or
            // through the LongTaskEnded arguments.
            protected set { _operationException = value; }
        }

        /// <summary>
        /// Derived classes decide whether a request made while busy is run later, dropped or
        /// reported through OperationOmmited.
        /// </summary>
        public abstract void DoLongOperation(Action action);
        public abstract bool LongOperationInProgress { get; }
        
    }
}
