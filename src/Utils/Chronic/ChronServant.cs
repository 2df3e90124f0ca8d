using System;

namespace Utils.Chronic
{
    public abstract class ChronServant
    {
        protected ChronServant(DateTime firstRun, TimeSpan period, ChronType chronType, ChronServant.ServantRestDelayStrategy restDelayStrategy, string name) { }
        public abstract void Serve();
        public enum ServantRestDelayStrategy
        {
            ConstantPeriod,
        }
    }
}
