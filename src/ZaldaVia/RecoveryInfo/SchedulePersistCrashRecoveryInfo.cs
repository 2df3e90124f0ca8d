/*
 * Persists a captured Schedule through the schedules facade when crash recovery replays it after a
 * crash, at session init or on user search. Only the schedule is serialized with the object, so
 * Initialize must supply the configuration and logged-user context before Recover runs. Recover
 * turns a lost connection into a session close, and logs and swallows any other failure. Equality
 * and hashing use only the schedule Name.
 */
using System;
using IBardCoreStructure.CrashRecovery;
using IBardCoreStructure.RemoteCommunication.Exceptions;
using IBardCoreStructure.TaskScheduler;
using IBardCrashRecovery;
using Utils;

namespace ZaldaVia.RecoveryInfo
{
    [Serializable]
    [ExclusiveCrashRecovery]
    [CrashRecoveryCycle(RecoveryCycleTypes = CrashRecoveryCycleType.AfterCrash | CrashRecoveryCycleType.SessionInit | CrashRecoveryCycleType.UserSearch)]
    public class SchedulePersistCrashRecoveryInfo : ICrashRecoveryInfo, IDisposable
    {
        /// <summary>
        /// The only serialized field, and the sole input to equality and hashing through its Name.
        /// </summary>
        private readonly Schedule _scheduleToPersist;
        /// <summary>
        /// Null after deserialization until Initialize assigns it.
        /// </summary>
        [NonSerialized]
        private IBardRecoveryConfiguration _configuration;

        protected IBardRecoveryConfiguration Configuration
        {
            get { return _configuration; }
        }

        [NonSerialized]
        private ILoggedUserContext _loggedUserContext;
        
        public SchedulePersistCrashRecoveryInfo(Schedule scheduleToPersist)
        {
            _scheduleToPersist = scheduleToPersist;
        }

        /// <summary>
        /// Wykonuje akcję przywracającą, zapisując harmonogram.
        /// </summary>
        /// <param name="crashRecoveryHandle">Handle, którym operuje się na działaniach.</param>
        /// <returns>czy należy zakończyć sesję</returns>
        public BehaviourAfterRecovery Recover(ICrashRecoveryInfoHandle crashRecoveryHandle)
        {
            try
            {
                Configuration.SchedulesFacade.PersistWithoutRecoveryInfo(_scheduleToPersist);
            }
            catch (ConnectionLostException)
            {
                // A lost connection ends the session, while every other exception is logged and
                // recovery continues exactly as on success.
                return BehaviourAfterRecovery.CLOSE_SESSION;
            }
            catch (Exception e)
            {
                Logger.WriteException(_loggedUserContext, e);
                return BehaviourAfterRecovery.CONTINUE;
            }
            return BehaviourAfterRecovery.CONTINUE;
        }

        public virtual void Initialize(IBardRecoveryConfiguration configuration, ILoggedUserContext loggedUserContext)
        {
            _configuration = configuration;
            _loggedUserContext = loggedUserContext;
        }

        /// <summary>
        /// Two infos whose schedules share a Name are equal and hash alike, even if the schedules
        /// differ otherwise.
        /// </summary>
        public override int GetHashCode()
        {
// ReSharper disable NonReadonlyFieldInGetHashCode
            return EqualityHelper<SchedulePersistCrashRecoveryInfo>.GetHashCode(_scheduleToPersist.Name);
// ReSharper restore NonReadonlyFieldInGetHashCode
        }

        public override bool Equals(object obj)
        {
            if (obj == null || !(obj is SchedulePersistCrashRecoveryInfo))
                return false;
            return _scheduleToPersist.Name == ((SchedulePersistCrashRecoveryInfo) obj)._scheduleToPersist.Name;
        }

        #region Implementation of IDisposable

        public void Dispose()
        {
        }

        #endregion
    }
}
