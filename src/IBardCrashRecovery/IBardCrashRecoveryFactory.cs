using System;
using IBardCoreStructure.CrashRecovery;
using Utils;
using ZaldaVia.RecoveryInfo;

namespace IBardCrashRecovery
{
    /// <summary>
    /// A factory of one configurable recovery info type: it hands the agent's recovery configuration to the info.
    /// </summary>
    public abstract class IBardCrashRecoveryFactory : ICrashRecoveryFactory
    {
        protected abstract Type SupportedType { get; }

        /// <summary>Given to the infos; the crash recovery manager sets it when the factory is added without one.</summary>
        public IBardRecoveryConfiguration Configuration { get; set; }

        public ILoggedUserContext LoggedUserContext { get; set; }

        public bool CanHandleType(Type t)
        {
            return t.Equals(SupportedType);
        }

        public virtual void Initialize(ICrashRecoveryInfo crashRecoveryInfo)
        {
            IBardConfigurableRecoveryInfo info = crashRecoveryInfo as IBardConfigurableRecoveryInfo;
            if (info != null && Configuration != null)
            {
                info.Initialize(Configuration, LoggedUserContext);
            }
        }
    }
}
