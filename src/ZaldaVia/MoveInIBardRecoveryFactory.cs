/*
 * Crash-recovery factory that accepts exactly MoveInIBardRecoveryInfo, matched by type equality so
 * subclasses are not handled; Initialize only writes a fixed line to standard output.
 */
using System;
using IBardCoreStructure.CrashRecovery;

namespace ZaldaVia
{
    public class MoveInIBardRecoveryFactory : ICrashRecoveryFactory
    {

        #region Implementation of ICrashRecoveryFactory

        public bool CanHandleType(Type t)
        {
            return t.Equals(typeof(RecoveryInfo.MoveInIBardRecoveryInfo));
        }

        public void Initialize(ICrashRecoveryInfo crashRecoveryInfo)
        {
            Console.Out.WriteLine(": {0}");
        }

        #endregion
    }
}
