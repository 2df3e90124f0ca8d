/*
 * Tests two workers that run one long operation at a time on another thread and report any request
 * made while busy through OperationOmmited. The test thread and the workers signal each other
 * through ManualResetEventSlim gates and thread-safe collections. Each wait carries the ten-second
 * Timeout, so a stuck worker fails the test instead of hanging it. LongOperationWorker never runs
 * a request made while busy, whereas SelectiveOperationWorker runs the latest of them once the
 * current operation ends.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using Xunit;
using ZaldaVia.UserActionsFacadeHelpers;

namespace IBard.Core.Tests
{
    public class OperationWorkerTests
    {
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

        [Fact]
        public void LongOperationWorkerOmitsRequestsWhileBusyAndEndsWithTheOperationsException()
        {
            // The flag is set so that the dropped request shows up as an OperationOmmited event.
            var worker = new LongOperationWorker(new object()) { EnableOperationOmmitedEvent = true };
            var started = new ManualResetEventSlim();
            var release = new ManualResetEventSlim();
            var omitted = new BlockingCollection<Action>();
            var ended = new BlockingCollection<OperationWorkerEventArgs>();
            worker.LongTaskStart += (s, e) => started.Set();
            worker.OperationOmmited += (s, e) => omitted.Add(e.OmmitedAction);
            worker.LongTaskEnded += (s, e) => ended.Add(e);
            var failure = new InvalidOperationException("first operation failed");
            int secondRuns = 0;
            // Counted with Interlocked because the operation runs on a worker thread while the
            // test thread reads the count.
            Action second = () => Interlocked.Increment(ref secondRuns);

            // The operation waits on release, which keeps the worker busy until the test lets it
            // go; then it throws.
            worker.DoLongOperation(() => { release.Wait(); throw failure; });
            Assert.True(started.Wait(Timeout));
            // This request is made while the first is running, so it is omitted and the very same
            // delegate is handed to the event.
            worker.DoLongOperation(second);

            Action omittedAction;
            Assert.True(omitted.TryTake(out omittedAction, Timeout));
            Assert.Same(second, omittedAction);
            release.Set();
            OperationWorkerEventArgs end;
            Assert.True(ended.TryTake(out end, Timeout));
            // The operation's exception reaches both the end event and OperationException, and the
            // omitted request never ran.
            Assert.Same(failure, end.Exception);
            Assert.Same(failure, worker.OperationException);
            Assert.Equal(0, secondRuns);

            // the worker is free again: request after request runs (pool threads are reused) and ends without an exception
            for (int i = 1; i <= 20; i++)
            {
                // Each pass waits for the end event before making the next request, so requests
                // never overlap and none is omitted.
                worker.DoLongOperation(second);
                Assert.True(ended.TryTake(out end, Timeout));
                Assert.Null(end.Exception);
                Assert.Equal(i, secondRuns);
            }
            Assert.False(worker.LongOperationInProgress);
            Assert.Empty(omitted);

            // a failing start subscriber ends that operation with its exception and leaves the worker free
            var startFailure = new InvalidOperationException("start subscriber failed");
            EventHandler<EventArgs> failingStart = (s, e) => { throw startFailure; };
            worker.LongTaskStart += failingStart;
            // The start subscriber throws, and that exception is what the end event carries.
            worker.DoLongOperation(second);
            Assert.True(ended.TryTake(out end, Timeout));
            Assert.Same(startFailure, end.Exception);
            worker.LongTaskStart -= failingStart;
            // With the subscriber removed, the worker runs normally again, which shows the failure
            // did not leave it busy.
            worker.DoLongOperation(second);
            Assert.True(ended.TryTake(out end, Timeout));
            Assert.Null(end.Exception);
        }

        [Fact]
        public void SelectiveOperationWorkerRunsOnlyTheLatestRequestMadeWhileBusy()
        {
            var worker = new SelectiveOperationWorker { EnableOperationOmmitedEvent = true };
            var started = new ManualResetEventSlim();
            var release = new ManualResetEventSlim();
            var omitted = new ConcurrentQueue<Action>();
            var ran = new ConcurrentQueue<string>();
            worker.OperationOmmited += (s, e) => omitted.Enqueue(e.OmmitedAction);
            Action second = () => ran.Enqueue("second");
            Action third = () => ran.Enqueue("third");

            worker.DoLongOperation(() =>
            {
                ran.Enqueue("first");
                started.Set();
                release.Wait();
                // Nothing checks this exception; the test only expects the worker to move on to
                // the pending request.
                throw new InvalidOperationException("swallowed by the worker");
            });
            Assert.True(started.Wait(Timeout));
            worker.DoLongOperation(second);
            worker.DoLongOperation(third);
            // Both requests are reported as omitted, in order, even though one of them will still
            // run.
            Assert.Equal(new[] { second, third }, omitted.ToArray());
            release.Set();

            // The test expects LongOperationInProgress to stay true until the pending third
            // request has finished as well; second, replaced by third, never runs.
            Assert.True(SpinWait.SpinUntil(() => !worker.LongOperationInProgress, Timeout));
            Assert.Equal(new[] { "first", "third" }, ran.ToArray());
            Assert.Equal(SelectiveOperationWorkerState.Idle, worker.State);
        }
    }
}
