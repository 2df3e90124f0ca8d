/*
 * Pairs a crash recovery factory with a recovery record that does no work. The factory claims only
 * the DummyVersionControlRecoveryInfo type, and its Initialize is empty. Recover on the record
 * asks for the record to be removed.
 */
using System;
using IBardCoreStructure.CrashRecovery;

namespace ZaldaVia.Actions
{
    public class DummyVersionControlRecoveryFactory : ICrashRecoveryFactory
    {
        public bool CanHandleType(Type t)
        {
            // Type.Equals matches the exact type, not derived or assignable types.
            return t.Equals(typeof(DummyVersionControlRecoveryInfo));
        }

        public void Initialize(ICrashRecoveryInfo crashRecoveryInfo)
        {
        }
    }

    /// <summary>
    /// The two cycle types are combined as flags, so the attribute names both cycles for this
    /// record.
    /// </summary>
    [Serializable]
    [CrashRecoveryCycle( RecoveryCycleTypes = ( CrashRecoveryCycleType.TwoPhaseResolveConcurrentPersistedLogic )
	                  	 | ( CrashRecoveryCycleType.CrashRecoveryOnApplicationStart ) )]
    internal sealed class DummyVersionControlRecoveryInfo : ICrashRecoveryInfo, IDisposable
    {
        #region ICrashRecoveryInfo Members


        public BehaviourAfterRecovery Recover( ICrashRecoveryInfoHandle crashRecoveryHandle )
        {
            // The record does no recovery work and returns RemoveRecoveryInfo, so each recovery
            // discards it.
            return BehaviourAfterRecovery.RemoveRecoveryInfo;
        }



        #endregion

        #region IDisposable Members

        public void Dispose()
        {
        }

        #endregion
    }

}
