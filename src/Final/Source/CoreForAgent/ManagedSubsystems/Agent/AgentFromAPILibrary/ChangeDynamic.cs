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

        private IList<int> ChangesMin;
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

            ChangeHistory = new List<int>();
            TimeHistory = new List<DateTime>();
            ChangesMax = maxChanges;
            ChangesMin = minIntervals;

            foreach (double p in probabilities)
            {
                ChangeHistory.Add(0); 
                TimeHistory.Add(DateTime.MinValue);
            }


        }
        #endregion

        #region Public methods
        
        public override int GenerateEvent()
        {
            int resChange = 0;

            do
            {
                resChange = base.GenerateEvent();
            }
            while (
                (ChangesMax[resChange] <= ChangeHistory[resChange] && ChangesMax[resChange] != 0) 
                || (TimeHistory[resChange] >= DateTime.Now - TimeSpan.FromMinutes(ChangesMin[resChange]) && ChangesMin[resChange] != 0));

            ChangeHistory[resChange]++;
            TimeHistory[resChange] = DateTime.Now;

            return resChange;
        }
        #endregion
    }
}
