using System;

namespace ZaldaVia.HotTests
{
    /// <summary>
    /// measures the number of changes per second
    /// </summary>
    public class ChangeSpeedCounter
    {
        #region Fields
        /// <summary>
        /// Number of changes since start
        /// </summary>
        long numChanges;
        /// <summary>
        /// Number of changes since last timer
        /// </summary>
        long diffChanges;
        /// <summary>
        /// Until StartTimer runs, both are DateTime.MinValue and the rates come out near zero.
        /// </summary>
        DateTime startTime, lastTime;
        #endregion
        
        object lockObj = new object();
        /// <summary>
        /// Constructor 
        /// </summary>
        public ChangeSpeedCounter()
        {
            
        }
        /// <summary>
        /// Invoke this function before the start of a new test
        /// </summary>
        /// <remarks>
        /// <para>
        /// Don't generate events before calling <b>StartTimer()</b>
        /// </para>
        /// </remarks>
        public void StartTimer()
        {

                // Only the time bases are reset; numChanges and diffChanges keep their counts.
                startTime = lastTime = DateTime.Now;
        }

        /// <summary>
        /// Invoke this function when a change is made
        /// </summary>
        public void NotifyChange()
        {
            lock (lockObj)
            {
                numChanges++;
                diffChanges++;
            }
        }

        /// <summary>
        /// The average number of changes per second since the
        /// start of the test
        /// </summary>
        public double ChangesPerSecondTotal
        {
            get {
                    double changesPerSecond; 
                    lock (lockObj){
                     // Double division never throws. 300 changes in 60 s gives 5.0; read at the
                     // instant of StartTimer, it gives infinity, or NaN with no changes.
                     changesPerSecond= numChanges / (DateTime.Now - startTime).TotalSeconds;
                    }
                    return changesPerSecond;
                }
        }
        /// <summary>
        /// The average number of changes per second since the last invocation of
        /// <see cref="ChangesPerSecondLast"/>
        /// </summary>
        public double ChangesPerSecondLast
        {
            get
            {
                double changesPerSecond;
                lock (lockObj)
                {
                    // Each read starts a new window, so two readers of this property split the
                    // intervals between them. 50 changes over 10 s gives 5.0 and resets the count
                    // to 0.
                    changesPerSecond = diffChanges / (DateTime.Now - lastTime).TotalSeconds;
                    lastTime = DateTime.Now;
                    diffChanges = 0;

                }
                return changesPerSecond;
            }
        }

        /// <summary>
        /// Total number of change notifications
        /// </summary>
        public long ChangesTotal
        {
            get
            {
                long res;
                lock (lockObj)
                {
                    res = numChanges;
                }
                return res;
            }
        }
    }
}
