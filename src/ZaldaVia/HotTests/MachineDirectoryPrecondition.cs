/*
 * Precondition registered as "Basic directories" that makes sure a remote folder named after
 * manager.Machine exists under the user's root, creating it without encryption when missing. It
 * returns that folder's remote path, which SessionDirectoryPrecondition reads back through
 * AssertPrecondition. The root handle is disposed once the check or creation is done.
 */
using IBardCoreStructure.HighLevelLogic;
using Utils.HotTesting;
using IBardCommon.Paths;


namespace ZaldaVia.HotTests
{
    public class MachineDirectoryPrecondition : HotTestPrecondition
    {
        private IUserQueriesFacade _queriesFacade;
        private IUserActionsFacade _actionsFacade;

        public MachineDirectoryPrecondition(IUserActionsFacade actionsFacade, IUserQueriesFacade queriesFacade) :
            base("Basic directories", TestDependency.Independent) 
        {
            _actionsFacade = actionsFacade;
            _queriesFacade = queriesFacade;
        }
        protected override object FullfillInternal(HotTestManager manager)
        {
            using (var userHandle = _queriesFacade.GetUserRootHandle())
            {
                var machinePath = userHandle.GetRemotePath().Combine(manager.Machine);
                if (_queriesFacade.IsExists(machinePath))
                {
                    return machinePath;
                }

                // The returned path was built before the folder was created, so the same value is
                // returned whether the folder existed or not.
                _actionsFacade.CreateFolder(userHandle, manager.Machine, IBardCoreStructure.FunctionalSubsystems.Crypt.EncryptionType.NONE);
                return machinePath;
            }
        }
    }
}
