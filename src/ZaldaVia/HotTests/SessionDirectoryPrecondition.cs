/*
 * Precondition "Session directory" that takes the machine folder path produced by the "Basic
 * directories" precondition and opens a handle on it. It then ensures a subfolder named after
 * manager.Session exists, creating it without encryption if needed. It returns the session folder
 * path in both cases, and the handle is disposed afterwards.
 */
using IBardCommon.Paths;
using IBardCoreStructure.HighLevelLogic;
using Utils.HotTesting;


namespace ZaldaVia.HotTests
{
    public class SessionDirectoryPrecondition : HotTestPrecondition
    {
        private IUserQueriesFacade _queriesFacade;
        private IUserActionsFacade _actionsFacade;

        public SessionDirectoryPrecondition(IUserActionsFacade actionsFacade, IUserQueriesFacade queriesFacade):
            base("Session directory", TestDependency.Independent)
        {
            _actionsFacade = actionsFacade;
            _queriesFacade = queriesFacade;
        }
        protected override object FullfillInternal(HotTestManager manager)
        {            
            // The stored precondition result is cast, so it must be a visual remote path or the
            // cast throws.
            var machine = (IBardVisualRemotePath)manager.AssertPrecondition("Basic directories");
            using (var machineHandle = _queriesFacade.ObtainFileSystemHandle(machine))
            {
                IBardVisualRemotePath sessionPath = machineHandle.GetRemotePath().Combine(manager.Session);
                if (_queriesFacade.IsExists(sessionPath))
                {
                    return sessionPath;
                }

                _actionsFacade.CreateFolder(machineHandle, manager.Session, IBardCoreStructure.FunctionalSubsystems.Crypt.EncryptionType.NONE);
                return sessionPath;
            }
        }
    }
}
