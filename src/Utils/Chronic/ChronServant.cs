using System;

namespace Utils.Chronic
{
    /// <summary>
    /// Periodic work: a <see cref="ChronRunner"/> calls <see cref="Serve"/> first at <see cref="FirstRun"/>,
    /// then every <see cref="Period"/>
    /// </summary>
    public abstract class ChronServant
    {
        protected ChronServant(DateTime firstRun, TimeSpan period, ChronType chronType, ChronServant.ServantRestDelayStrategy restDelayStrategy, string name)
        {
            if (period <= TimeSpan.Zero)
                throw new ArgumentOutOfRangeException("period", "The period must be positive");
            FirstRun = firstRun;
            Period = period;
            ChronType = chronType;
            RestDelayStrategy = restDelayStrategy;
            Name = name ?? GetType().Name;
        }

        /// <summary>
        /// The first run: a UTC time for <see cref="Chronic.ChronType.UTCBased"/>, otherwise as its Kind says
        /// </summary>
        public DateTime FirstRun { get; private set; }
        public TimeSpan Period { get; private set; }
        public ChronType ChronType { get; private set; }
        public ServantRestDelayStrategy RestDelayStrategy { get; private set; }
        public string Name { get; private set; }

        public abstract void Serve();

        public enum ServantRestDelayStrategy
        {
            /// <summary>
            /// Runs start one period apart; a run never overlaps the previous one
            /// </summary>
            ConstantPeriod,
        }
    }
}
