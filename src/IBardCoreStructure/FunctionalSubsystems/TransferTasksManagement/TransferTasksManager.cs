/*
 * Schedules transfer tasks under one lock, sync, which guards the queue, the running list, the
 * token list and the stopping flag. AddToQueue inserts a task by priority and pulses the worker
 * thread. The worker takes the head task, moves it to running and runs it outside the lock.
 * ExecuteTaskImmediately puts a task straight into running and starts a thread for it. RunTask
 * always removes its task from running and pulses waiters, and WaitForIdle relies on that. Stop
 * sets stopping, cancels the queue, invalidates the tokens and then joins the worker.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Utils;

namespace IBardCoreStructure.FunctionalSubsystems.TransferTasksManagement
{
    /// <summary>
    /// Runs queued transfer tasks one after another on its worker thread (higher priority first, then in the order they
    /// were queued), and immediate tasks each on a thread of its own.
    /// </summary>
    public class TransferTasksManager : ITransferTasksManager, IDisposable
    {
        private readonly object sync = new object();
        /// <summary>
        /// Waiting tasks, ordered by descending priority; tasks of equal priority keep the order in
        /// which they were added.
        /// </summary>
        private readonly List<TransferTask> queue = new List<TransferTask>();
        /// <summary>
        /// Tasks being run, either by the worker or by immediate threads; Exists and WaitForIdle
        /// check this list as well as the queue.
        /// </summary>
        private readonly List<TransferTask> running = new List<TransferTask>();
        /// <summary>
        /// Tokens handed out and not yet disposed; CancelQueue invalidates and clears them.
        /// </summary>
        private readonly List<TransferToken> tokens = new List<TransferToken>();
        private readonly ILoggedUserContext loggedUserContext;
        private readonly Thread worker;
        /// <summary>
        /// Once true, nothing can be queued or started, and new tokens are created already invalid;
        /// it is never reset.
        /// </summary>
        private bool stopping;

        public TransferTasksManager(ILoggedUserContext loggedUserContext)
        {
            this.loggedUserContext = loggedUserContext;
            worker = new Thread(WorkerLoop);
            // A background thread, so a manager that was never stopped does not keep the process
            // alive.
            worker.IsBackground = true;
            worker.Name = "IBard transfers";
            worker.Start();
        }

        public ITransferToken GetUploadToken()
        {
            lock (sync)
            {
                TransferToken token = new TransferToken(ReleaseToken);
                if (stopping)
                {
                    // After Stop the token is returned already invalid and is not tracked, so
                    // uploads that use it end as Cancelled without transferring.
                    token.Invalidate();
                }
                else
                {
                    tokens.Add(token);
                }
                return token;
            }
        }

        public void AddToQueue(ITransferTask task)
        {
            TransferTask transferTask = AsTransferTask(task);
            lock (sync)
            {
                if (stopping)
                {
                    throw new ObjectDisposedException(GetType().Name);
                }
                // The new task goes before the first task of strictly lower priority, so it lands
                // after every task of equal or higher priority. Example: with [5, 3, 3, 1], adding
                // 3 finds index 3 and gives [5, 3, 3, 3new, 1]; adding 0 finds -1 and is appended.
                int index = queue.FindIndex(queued => queued.Priority < transferTask.Priority);
                queue.Insert(index < 0 ? queue.Count : index, transferTask);
                // Wakes the worker and any WaitForIdle caller; the latter rechecks its condition
                // and keeps waiting.
                Monitor.PulseAll(sync);
            }
        }

        public ITransferSession ExecuteTaskImmediately(ITransferTask task)
        {
            TransferTask transferTask = AsTransferTask(task);
            TransferSession session = new TransferSession(transferTask);
            lock (sync)
            {
                if (stopping)
                {
                    throw new ObjectDisposedException(GetType().Name);
                }
                // The task enters running under the lock before its thread starts, so Exists and
                // WaitForIdle see it as soon as this method returns.
                running.Add(transferTask);
            }
            // RunTask's finally block marks the session ended after the task has left running.
            Thread thread = new Thread(() => RunTask(transferTask, session));
            thread.IsBackground = true;
            thread.Name = "IBard immediate transfer";
            thread.Start();
            return session;
        }

        public bool Exists(Predicate<ITransferTask> match)
        {
            lock (sync)
            {
                // The predicate runs while sync is held, so it blocks queueing and task completion
                // for as long as it takes.
                return queue.Any(t => match(t)) || running.Any(t => match(t));
            }
        }

        /// <summary>
        /// Waits until no task is queued or running; false when the timeout passed first.
        /// </summary>
        public bool WaitForIdle(TimeSpan timeout)
        {
            // The deadline is fixed once, so repeated wakeups never stretch the total wait.
            // Example: with a 10 s timeout and a wakeup after 4 s while still busy, the next wait
            // gets at most 6 s.
            DateTime deadline = DateTime.UtcNow + timeout;
            lock (sync)
            {
                while (queue.Count > 0 || running.Count > 0)
                {
                    TimeSpan left = deadline - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero)
                    {
                        return false;
                    }
                    // Wait releases sync so tasks can finish; the PulseAll in RunTask brings this
                    // loop back to recheck both lists.
                    Monitor.Wait(sync, left);
                }
                return true;
            }
        }

        /// <summary>
        /// Cancels the queued tasks and invalidates the tokens given out; running tasks end normally.
        /// </summary>
        public void CancelQueue()
        {
            List<TransferTask> cancelled;
            lock (sync)
            {
                // The tasks are copied so they can be cancelled after the lock is released,
                // because Cancel raises Updated and its handlers should not run with sync held.
                cancelled = new List<TransferTask>(queue);
                queue.Clear();
                foreach (TransferToken token in tokens)
                {
                    token.Invalidate();
                }
                tokens.Clear();
                // Lets WaitForIdle see the emptied queue and the worker recheck stopping.
                Monitor.PulseAll(sync);
            }
            foreach (TransferTask task in cancelled)
            {
                // Cancel changes only a task still in Waiting; a task in any other status is left
                // as it is.
                task.Cancel();
            }
        }

        /// <summary>
        /// Cancels the queue and stops the worker once its current task ends (waiting for it at most the timeout).
        /// </summary>
        public void Stop(TimeSpan timeout)
        {
            lock (sync)
            {
                // The flag is set before CancelQueue, so no task can be queued between the cancel
                // and the flag.
                stopping = true;
            }
            CancelQueue();
            // A join from the worker itself would never finish, for example when Stop is reached
            // from a task's Updated handler, so it is skipped on that thread.
            if (Thread.CurrentThread != worker)
            {
                // The worker checks stopping only between tasks, so a long transfer can make this
                // join run out its timeout.
                worker.Join(timeout);
            }
        }

        public void Dispose()
        {
            // Waits at most 30 seconds for the worker's current task.
            Stop(TimeSpan.FromSeconds(30));
        }

        private void WorkerLoop()
        {
            while (true)
            {
                TransferTask next;
                lock (sync)
                {
                    // A loop, because Wait can return with the queue still empty after a PulseAll
                    // from RunTask or CancelQueue.
                    while (queue.Count == 0 && !stopping)
                    {
                        Monitor.Wait(sync);
                    }
                    // Stopping takes precedence over a non-empty queue; CancelQueue, which Stop
                    // runs, empties the queue anyway.
                    if (stopping)
                    {
                        return;
                    }
                    // The head is the earliest-queued task of the highest priority. It moves into
                    // running in the same locked step, so WaitForIdle never sees it in neither
                    // list.
                    next = queue[0];
                    queue.RemoveAt(0);
                    running.Add(next);
                }
                // The task runs outside the lock so other calls can proceed during the transfer;
                // queued tasks have no session.
                RunTask(next, null);
            }
        }

        private void RunTask(TransferTask task, TransferSession session)
        {
            try
            {
                // Run already catches the transfer's own exceptions; this catch covers whatever
                // still escapes, so the finally block runs and the worker loop survives.
                task.Run();
            }
            catch (Exception ex)
            {
                Logger.WriteException(loggedUserContext, ex);
            }
            finally
            {
                lock (sync)
                {
                    // The removal and the pulse happen under the lock, so WaitForIdle and Exists
                    // see a consistent state.
                    running.Remove(task);
                    Monitor.PulseAll(sync);
                }
                if (session != null)
                {
                    // The session is marked only after the removal, so once WaitForCompletion
                    // returns true, Exists no longer finds the task.
                    session.MarkEnded();
                }
            }
        }

        /// <summary>
        /// Called from a token's Dispose; after CancelQueue the token is already off the list and
        /// Remove finds nothing.
        /// </summary>
        private void ReleaseToken(TransferToken token)
        {
            lock (sync)
            {
                tokens.Remove(token);
            }
        }

        private static TransferTask AsTransferTask(ITransferTask task)
        {
            // Only TransferTask subclasses are accepted, because the manager needs their internal
            // Run and Cancel and their Priority.
            TransferTask transferTask = task as TransferTask;
            if (transferTask == null)
            {
                throw new ArgumentException("The task was not created by the transfer tasks factory.", "task");
            }
            return transferTask;
        }
    }
}
