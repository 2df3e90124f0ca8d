/*
 * Runs requested actions one at a time on a single thread-pool worker and, while that worker is
 * busy, keeps only the most recent request. DoLongOperation either starts ActionWorker or
 * overwrites the single pending slot. ActionWorker loops through GetActionToInvoke, running each
 * action and then pausing according to MinimumTimeBetweenOperations. All state changes are made
 * under _lockObject.
 */
using System;
using System.Threading;


namespace ZaldaVia.UserActionsFacadeHelpers
{
    public class SelectiveOperationWorker : BaseOperationWorker
    {
        private readonly object _lockObject = new object();
        public SelectiveOperationWorker()
        {
            EnableOperationOmmitedEvent = false;
            // TimeSpan.MinValue is not positive, so SleepIfCalledTooOften returns at once and no
            // pause applies until a positive value is set.
            MinimumTimeBetweenOperations = TimeSpan.MinValue;
        }

        public TimeSpan MinimumTimeBetweenOperations
        {
            get
            {
                return _minimumTimeBetweenOperations;
            }
            set
            {
                _minimumTimeBetweenOperations = value;
            }
        }

        private bool IsActionWaiting
        {
            get { return _queuedAction != null; }
        }

        public override void DoLongOperation(Action action)
        {
            lock(_lockObject)
            {
                switch (State)
                {
                    // Queuing the worker before storing the action is fine, because the worker's
                    // GetActionToInvoke blocks on this lock until the action is stored.
                    case SelectiveOperationWorkerState.Idle:
                        ThreadPool.QueueUserWorkItem(ActionWorker);
                        _queuedAction = action;
                        State = SelectiveOperationWorkerState.Working;
                        break;
                    // While a worker exists there is one pending slot, so a newer request replaces
                    // any unrun older one. The omitted event carries the new action, which will
                    // still run later, and its handlers run while _lockObject is held.
                    case SelectiveOperationWorkerState.Waiting:
                        _queuedAction = action;
                        OnOperationOmmited(action);
                        break;
                    case SelectiveOperationWorkerState.Working:
                        _queuedAction = action;
                        OnOperationOmmited(action);
                        break;
                    default:
                        throw new InvalidOperationException("Unexpected state");
                }
            }
        }

        /// <summary>
        /// Idle is set under the same lock that checks the slot, so a request arriving after this
        /// returns false sees Idle and starts a fresh worker.
        /// </summary>
        private bool GetActionToInvoke()
        {
            lock(_lockObject)
            {
                if(IsActionWaiting)
                {
                    State = SelectiveOperationWorkerState.Working;
                    _actionToInvoke = _queuedAction;
                    _queuedAction = null;
                    return _actionToInvoke != null;
                }
                State = SelectiveOperationWorkerState.Idle;
                return false;
            }
        }

        private void SleepIfCalledTooOften()
        {
            if (MinimumTimeBetweenOperations <= TimeSpan.Zero)
                return;
            // The gap is measured from the previous action's start. With a 500 ms minimum and 200
            // ms elapsed it sleeps 300 ms; after a 700 ms action it skips the sleep.
            TimeSpan sinceLastInvoke = DateTime.Now - _lastActionInvoke;
            TimeSpan timeToSkip = MinimumTimeBetweenOperations - sinceLastInvoke;
            if (timeToSkip > TimeSpan.Zero)
                Thread.Sleep(timeToSkip);
        }

        private SelectiveOperationWorkerState _state;
        public SelectiveOperationWorkerState State
        {
            get
            {
                lock(_lockObject)
                {
                    return _state;
                }
            }

            set
            {
                lock(_lockObject)
                {
                    _state = value;
                }
            }
        }

        public override bool LongOperationInProgress
        {
            // Waiting also counts as in progress.
            get { return State != SelectiveOperationWorkerState.Idle; }
        }

        private void ActionWorker(object state)
        {
            while(GetActionToInvoke())
            {
                // Exceptions from the action are swallowed so the loop goes on to the next queued
                // action.
                try
                {
                    {
                        _lastActionInvoke = DateTime.Now;
                        _actionToInvoke();
                    }
                }catch{}
                _actionToInvoke = null;
                // Waiting during the pause keeps new requests in the slot instead of starting a
                // second worker.
                State = SelectiveOperationWorkerState.Waiting;
                SleepIfCalledTooOften();
            }
        }

        private Action _queuedAction;
        private Action _actionToInvoke;
        private DateTime _lastActionInvoke;
        private TimeSpan _minimumTimeBetweenOperations;
    }
}
