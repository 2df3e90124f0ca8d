using IBardCoreStructure.CrashRecovery;
using IBardCrashRecovery;
using System;
using Utils;

namespace ZaldaVia.RecoveryInfo
{
    [Serializable]
    public abstract class IBardConfigurableRecoveryInfo : ICrashRecoveryInfo
    {
        protected ILoggedUserContext _loggedUserContext;
        protected IBardRecoveryConfiguration Configuration { get; set; }
        public abstract BehaviourAfterRecovery Recover(ICrashRecoveryInfoHandle crashRecoveryHandle);
    }
}
