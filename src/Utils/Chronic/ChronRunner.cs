/*
 * Runs periodic servants on one-shot thread-pool timers, one timer per servant, each rearmed by
 * its own run. Add records a servant, and also schedules it once Start has run. Start schedules
 * every recorded servant by its first-run time. Stop, also reached through Dispose, marks the
 * runner stopped and disposes every timer. After Stop, Add and Start throw
 * ObjectDisposedException.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Utils.Chronic
{
    /// <summary>
    /// Calls <see cref="ChronServant.Serve"/> of each added servant on its period, on thread-pool timers.
    /// A servant's runs never overlap; an exception from Serve is logged and the servant keeps its schedule.
    /// </summary>
    public sealed class ChronRunner : IDisposable
    {
        /// <summary>
        /// Guards the flags and the list, and Run also holds it while rescheduling. Either a run
        /// rearms before Stop cancels its timer, or it sees stopped and does not rearm.
        /// </summary>
        private readonly object stateLock = new object();
        private readonly List<ServantEntry> entries = new List<ServantEntry>();
        private bool started;
        private bool stopped;

        /// <summary>
        /// Adds a servant; after <see cref="Start"/> it is scheduled at once
        /// </summary>
        public void Add(ChronServant servant)
        {
            if (servant == null)
                throw new ArgumentNullException("servant");
            lock (stateLock)
            {
                if (stopped)
                    throw new ObjectDisposedException("ChronRunner");
                ServantEntry entry = new ServantEntry(this, servant);
                entries.Add(entry);
                if (started)
                    entry.Schedule(GetFirstDelay(servant));
            }
        }

        /// <summary>
        /// Schedules every servant: the first run at its FirstRun (at once if that is past)
        /// </summary>
        public void Start()
        {
            lock (stateLock)
            {
                if (stopped)
                    throw new ObjectDisposedException("ChronRunner");
                // A second Start returns here, so timers already set are not reset.
                if (started)
                    return;
                started = true;
                foreach (ServantEntry entry in entries)
                    entry.Schedule(GetFirstDelay(entry.Servant));
            }
        }

        /// <summary>
        /// No Serve starts after this call; a Serve already running finishes on its own thread
        /// </summary>
        public void Stop()
        {
            lock (stateLock)
            {
                // Set before the timers are cancelled, so a callback already queued finds it and
                // skips Serve.
                stopped = true;
                foreach (ServantEntry entry in entries)
                    entry.Cancel();
            }
        }

        public void Dispose()
        {
            Stop();
        }

        private bool IsRunning
        {
            get
            {
                lock (stateLock)
                {
                    return started && !stopped;
                }
            }
        }

        private static TimeSpan GetFirstDelay(ChronServant servant)
        {
            // UTCBased takes FirstRun's ticks as UTC whatever its Kind, while None converts with
            // ToUniversalTime. For 10:00 Unspecified on a UTC+2 machine, None gives 08:00 UTC and
            // UTCBased gives 10:00 UTC.
            DateTime firstRunUtc = servant.ChronType == ChronType.UTCBased
                ? DateTime.SpecifyKind(servant.FirstRun, DateTimeKind.Utc)
                : servant.FirstRun.ToUniversalTime();
            TimeSpan delay = firstRunUtc - DateTime.UtcNow;
            // A first run already in the past gives zero, so the servant runs at once.
            return delay > TimeSpan.Zero ? delay : TimeSpan.Zero;
        }

        private sealed class ServantEntry
        {
            private readonly ChronRunner runner;
            private readonly object timerLock = new object();
            private Timer timer;

            public ServantEntry(ChronRunner runner, ChronServant servant)
            {
                this.runner = runner;
                Servant = servant;
            }

            public ChronServant Servant { get; private set; }

            public void Schedule(TimeSpan delay)
            {
                lock (timerLock)
                {
                    if (timer == null)
                        timer = new Timer(Run, null, delay, Timeout.InfiniteTimeSpan);
                    else
                        timer.Change(delay, Timeout.InfiniteTimeSpan);
                }
            }

            public void Cancel()
            {
                lock (timerLock)
                {
                    if (timer != null)
                    {
                        timer.Dispose();
                        timer = null;
                    }
                }
            }

            private void Run(object state)
            {
                // Drops a callback that fires after Stop, or after Cancel disposed a timer whose
                // callback was already queued.
                if (!runner.IsRunning)
                    return;
                DateTime start = DateTime.UtcNow;
                try
                {
                    Servant.Serve();
                }
                catch (Exception ex)
                {
                    Logger.WriteText("Chron servant {0} failed", new object[] { Servant.Name });
                    Logger.WriteException(ex);
                }
                // The gap is measured from this run's start. With a 10-minute Period and a
                // 3-minute Serve, the next run comes in 7 minutes; a Serve over 10 minutes gives
                // zero, so the next run starts at once.
                TimeSpan rest = Servant.Period - (DateTime.UtcNow - start);
                lock (runner.stateLock)
                {
                    if (runner.started && !runner.stopped)
                        Schedule(rest > TimeSpan.Zero ? rest : TimeSpan.Zero);
                }
            }
        }
    }
}
