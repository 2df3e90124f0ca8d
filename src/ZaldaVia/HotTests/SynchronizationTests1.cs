/*
 * Hot test that changes a local test directory, requests an immediate synchronization, then checks
 * the synchronization database against the tree. It collects file paths only and runs the standard
 * changer delegate five times on the calling thread. It then starts synchronization through the
 * actions facade, waits a fixed interval and passes the path and database to HierarchyVerifier.
 */
using System.Collections.Generic;
using Utils.HotTesting;
using IBardCoreStructure.HighLevelLogic;
using IBardCoreStructure.FunctionalSubsystems.LocalDBManagement;
using IBardCommon.Paths;
using ZaldaVia.HotTests;
using IBardCoreStructure.HighLevelLogic.GUI;
using System.Threading;

namespace ZaldaVia.HotTests
{
    public class SynchronizationTests1 : HotTest
    {
        private IUserActionsFacade _uaf = null;
        private IUserQueriesFacade _uqf = null;
        private ISynchronizationDatabase _db = null;

        public SynchronizationTests1(IUserQueriesFacade uqf, IUserActionsFacade uaf, ISynchronizationDatabase db) :
            base("Simple synchronization test", TestSeverity.Normal, TestDependency.Independent)
        {
            _uqf = uqf;
            _uaf = uaf;
            _db = db;            
        }
        
        protected override void RunInternal(HotTestManager ctx)
        {
            const int numOfChanges = 5;

            // The precondition result must be a local path; its FullPath is the tree that is
            // changed and later verified.
            var path = (IBardLocalPath)ctx.AssertPrecondition("User's root test directory");
            var hierarchy = FileHierarchy.GetHierarchy(path.FullPath, true, false);
            // One entry for each event number 0–4 in the changer's switch; only positions 0 and 2
            // are non-zero.
            List<double> probabilities = new List<double>()
            {
                0.5,
                0,
                0.5,
                0,
                0
            };

            List<int> maxChanges = new List<int>()
            { 0,
              0,
              0,
              0,
              0};            
            ChangeDynamic dynamic = new ChangeDynamic(probabilities, maxChanges, new List<int>() { 0, 0, 0, 0, 0 });

            ChangeSpeedCounter counter = new ChangeSpeedCounter();
            // Stays null; of the changer's events, only the restart case reads it.
            string iBardApplication = null;
            // Without a logger the changer would invoke a null delegate, so a no-op is installed;
            // because the field is static, it stays set for later runs.
            if (_logMessageDelegate == null)
            {
                _logMessageDelegate = logMessageEmpty;
            }
            var changerDelegate = FileSystemChanger.GetStandardChangingDelegate(hierarchy, dynamic, counter, iBardApplication, _logMessageDelegate);
            // Each call sleeps 100 ms first, so the five changes take at least half a second
            // before synchronization starts.
            for(int i = 0; i < numOfChanges; ++i)
            {
                changerDelegate();
            }
            _uaf.SynchronizeNow(path, GuiProviderContext.InteractiveGui);
            //Czas na wykonanie synchronizacji, po której dopiero możemy stwierdzić czy katalog jest zsynchronizowany
            Thread.Sleep(30000);
            HierarchyVerifier.VerifyHierarchyInDatabase(path, _db);
        }
        private static void logMessageEmpty(string message)
        {
        }
        private static LoggerFunction _logMessageDelegate = null;
    }
}
