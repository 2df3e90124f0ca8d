/*
 * Drives crash recovery on a schedule. The base is given the current UTC time and a 15-minute
 * span, and each Serve runs a periodic recovery cycle, then trims the process working set. Every
 * cycle other than application start is skipped until DoImmediateWork has handled the start cycle,
 * which loads the manager first.
 */
using System;
using IBardCoreStructure.CrashRecovery;
using Utils;
using Utils.Chronic;

namespace ZaldaVia
{

    public class CrashRecoveryChronServant : ChronServant
    {
        readonly ICrashRecoveryManager crashRecoveryManager;
        /// <summary>
        /// Set once the start cycle has loaded the manager; until then other recovery requests are
        /// ignored.
        /// </summary>
        private bool isLoaded;

		#region Constructor

		public CrashRecoveryChronServant(ICrashRecoveryManager crashRecoveryManager)
			: base(DateTime.UtcNow, TimeSpan.FromMinutes(15), ChronType.UTCBased,
				default(ChronServant.ServantRestDelayStrategy), StringResources.GetString(1875340682))
		{
			if(crashRecoveryManager == null)
				throw new ArgumentNullException("crashRecoveryManager");

			this.crashRecoveryManager = crashRecoveryManager;
		}

		#endregion

		#region Public methods

		public override void Serve()
		{
			DoPeriodicWork();
			MemoryUtils.ReleaseCurrProcWorkingSet();
		}

		public void DoImmediateWork(CrashRecoveryCycleType cycleType)
		{
			// The start cycle runs Load, then DoRecovery, then sets isLoaded, so an exception from
			// either call leaves isLoaded false and later cycles skipped.
			if(cycleType == CrashRecoveryCycleType.CrashRecoveryOnApplicationStart)
			{
				crashRecoveryManager.Load();
				crashRecoveryManager.DoRecovery(cycleType);
				isLoaded = true;
				return;
			}

			// Any other cycle requested before the start cycle has run is dropped, not queued.
			if(isLoaded)
				crashRecoveryManager.DoRecovery(cycleType);
		}

		#endregion

		#region Protected/private methods

		protected void DoPeriodicWork()
		{
			if(isLoaded)
				crashRecoveryManager.DoRecovery(CrashRecoveryCycleType.PeriodicRecovery);
		}

		#endregion
	}
}
