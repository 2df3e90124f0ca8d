using System;
using System.Collections.Generic;
using System.Linq;
using IBardCoreStructure.HighLevelLogic.GUI;
using IBardCommon.Paths;

namespace ZaldaVia.HotTests
{
    /// <summary>
    /// Changes with probability
    /// </summary>
    public class ChangeDynamic : DiscreteDistribution
    {
        #region Fields

        /// <summary>
        /// All lists are indexed by event number. The constructor sizes ChangeHistory and
        /// TimeHistory to probabilities, and maxChanges and minIntervals need at least as many
        /// entries because MayHappenNow indexes them.
        /// </summary>
        private IList<double> Probabilities;
        private IList<int> MinIntervals;
        private IList<int> ChangesMax;
        private IList<int> ChangeHistory;
        private IList<DateTime> TimeHistory;
        #endregion

        #region Constructor

        /// <summary>
        /// Changes with probability
        /// </summary>
        public ChangeDynamic(IList<double> probabilities, IList<int> maxChanges, IList<int> minIntervals)
            : base(probabilities.ToArray())
        {

            Probabilities = probabilities;
            ChangeHistory = new List<int>();
            TimeHistory = new List<DateTime>();
            ChangesMax = maxChanges;
            MinIntervals = minIntervals;

            foreach (double p in probabilities)
            {
                ChangeHistory.Add(0); 
                // DateTime.MinValue stands for never happened, so an event's first occurrence
                // always passes the interval check.
                TimeHistory.Add(DateTime.MinValue);
            }


        }
        #endregion

        #region Public methods
        
        /// <summary>
        /// An event that may happen now; -1 when every event of positive probability has reached its max changes or is inside its min interval
        /// </summary>
        public override int GenerateEvent()
        {
            int resChange = 0;

            // Checked first so the redraw loop below can end. If every event with weight were
            // blocked, the loop would spin forever.
            if (!Enumerable.Range(0, Probabilities.Count).Any(i => Probabilities[i] > 0 && MayHappenNow(i)))
            {
                return -1;
            }

            // Redraws until an allowed event comes up, which spreads the weight of blocked events
            // over the allowed ones. With 0.5/0.5 and event 0 blocked, event 1 is always returned.
            do
            {
                resChange = base.GenerateEvent();
            }
            while (!MayHappenNow(resChange));

            ChangeHistory[resChange]++;
            TimeHistory[resChange] = DateTime.Now;

            return resChange;
        }
        #endregion

        /// <summary>
        /// The event is below its max changes and outside its min interval (a zero means no limit)
        /// </summary>
        private bool MayHappenNow(int change)
        {
            // MinIntervals are in minutes. With an interval of 5, the event is blocked until more
            // than 5 minutes after its last occurrence.
            return (ChangesMax[change] > ChangeHistory[change] || ChangesMax[change] == 0)
                && (TimeHistory[change] < DateTime.Now - TimeSpan.FromMinutes(MinIntervals[change]) || MinIntervals[change] == 0);
        }
    }
}
