using System;
using System.Threading;
using Utils;

namespace ZaldaVia.UserActionsFacadeHelpers
{
    /// <summary>
    /// A simple implementation of a long operation worker.
    /// Only one operation can be carried out at any time.
    /// If any work is requested when something is already processed and the task worker is configured to log automatically,
    ///  an event is internally logged
    /// If <see cref="BaseOperationWorker.EnableOperationOmmitedEvent"/> is true, also an event is fired.
    /// </summary>
    public class LongOperationWorker : BaseOperationWorker
    {
        /// <summary>
        /// Assignes an object to lock and syncronizes all operations on this member with an external object
        /// </summary>
        public LongOperationWorker(object pauseOperationLock)
        {
            // This lock is shared with outside code. While another holder keeps it, queued work
            // cannot claim the worker and a finished operation cannot clear its flag.
            _pauseOperationLock = pauseOperationLock;
            LogWhenAborted = true;
            EnableOperationOmmitedEvent = false;
        }

        /// <summary>
        /// Workes on a new thread from ThreadPool while <see cref="LongOperationInProgress"/> is false,
        /// if it is true, the requested work is skipped
        /// </summary>
        public override void DoLongOperation(Action action)
        {
            // Returns at once. The busy check runs later on the pool thread, so two quick calls
            // are settled in the order their pool threads take the lock, not in call order.
            ThreadPool.QueueUserWorkItem(t =>
                                             {
                                                 if (Thread.CurrentThread.Name == null) // a pool thread keeps the name of its first work item
                                                     Thread.CurrentThread.Name = "Subworker";
                                                 bool operationInProgress;
                                                 DateTime now;
                                                 // Reading and setting the flag under one lock makes
                                                 // the claim atomic: only one work item can see false
                                                 // and set it to true.
                                                 lock (_pauseOperationLock)
                                                 {
                                                     now = DateTime.Now;
                                                     operationInProgress = LongOperationInProgress;
                                                     if (operationInProgress)
                                                     {
                                                         if (LogWhenAborted)
                                                             Logger.WriteText("This operation was requested while another operation was in progress", new object[0]);
                                                         CurrentLogDate = now;
                                                     }
                                                     else
                                                         SetLongOperationInProgress(true);
                                                 }
                                                 // The omitted event is raised after the lock is
                                                 // released, so its handlers never run while holding
                                                 // the shared lock.
                                                 if (operationInProgress)
                                                 {//some operation is already in progress
                                                     if (EnableOperationOmmitedEvent)
                                                     {
                                                         OnOperationOmmited(action);
                                                     }
                                                 } else
                                                 {
                                                     // The start event is raised inside the try. An
                                                     // exception from a start handler skips the action
                                                     // and is reported like a failure of the action.
                                                     try
                                                     {
                                                         OnLongTaskStart();
                                                         // Cleared before each run so a successful operation
                                                         // does not report the exception of an earlier one.
                                                         OperationException = null;
                                                         action();
                                                     }
                                                     catch(Exception ex)
                                                     {
                                                         Logger.WriteException(ex);
                                                         OperationException = ex;
                                                     }
                                                     // Copied before the flag is cleared, so an operation
                                                     // that starts right afterwards and resets
                                                     // OperationException cannot change what this end
                                                     // event reports.
                                                     Exception operationException = OperationException;
                                                     // The flag is cleared before LongTaskEnded is
                                                     // raised, so an end handler may request new work
                                                     // without it being omitted.
                                                     SetLongOperationInProgress(false);
                                                     OnLongTaskEnd(operationException);
                                                 }

                                             });
        }

        private bool GetLongOperationInProgress()
        {
            lock (_pauseOperationLock)
            {
                return _longOperationInProgress;
            }
        }

        private void SetLongOperationInProgress(bool value)
        {
            lock (_pauseOperationLock)
            {
                _longOperationInProgress = value;
            }
        }

        /// <summary>
        /// True if this OperationWorker is in progress
        /// </summary>
        public override bool LongOperationInProgress
        {
            get { return _longOperationInProgress; }
        }
        private object _pauseOperationLock;
        private bool _longOperationInProgress;
        private DateTime CurrentLogDate;
        
    }
}
