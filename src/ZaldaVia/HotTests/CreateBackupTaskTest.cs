/*
 * Hot test that relies on its preconditions. It asserts RemotePath and
 * CreateBackupTaskTestPrecondition, lays out a small backup folder in the working directory, then
 * opens a file system handle for the remote path and disposes it at once.
 */
using System.IO;
using IBardCoreStructure.HighLevelLogic;
using IBardCoreStructure.HighLevelLogic.GUI;
using IBardRemoteActions;
using Utils;
using Utils.HotTesting;
using com = IBardCommon.Paths;

namespace ZaldaVia.HotTests
{
    /// <summary>
    /// We don't need to do anything; we just get sure that the precondition completed ok
    /// </summary>
    public class CreateBackupTaskTest : HotTest
    {
        private IUserActionsFacade UserActions;
        private TaskManagementFacade TaskManagement;
        private IUserQueriesFacade UserInterface;

        public CreateBackupTaskTest(IUserActionsFacade uaf, TaskManagementFacade tmf, IUserQueriesFacade uqf)
            : base("CreateBackupTaskTest", TestSeverity.NotCritical, TestDependency.FileSystem)
        {
            UserActions = uaf;
            TaskManagement = tmf;
            UserInterface = uqf;
        }

        protected override void RunInternal(HotTestManager ctx)
        {
            // The value of the RemotePath precondition is cast to a visual remote path; a value of
            // any other type throws InvalidCastException.
            var vrPath = (com.IBardVisualRemotePath)ctx.AssertPrecondition("RemotePath");

            ctx.AssertPrecondition("CreateBackupTaskTestPrecondition");

            // These relative paths resolve against the process's current directory, not
            // manager.RelativePath; the folder gets three files at the top and three in
            // bkp_subHPPF.
            Directory.CreateDirectory(@"hotTestBackup\");
            File.Create(@"hotTestBackup\bkp_mf1");
            File.Create(@"hotTestBackup\bkp_mf2");
            File.Create(@"hotTestBackup\bkp_mf3");
            // CreateDirectory succeeds even when the folder already exists, and File.Create
            // truncates an existing file to zero length.
            Directory.CreateDirectory(@"hotTestBackup\bkp_subHPPF\");
            File.Create(@"hotTestBackup\bkp_subHPPF\test.txt");
            File.Create(@"hotTestBackup\bkp_subHPPF\test1.txt");
            File.Create(@"hotTestBackup\bkp_subHPPF\test2.txt");

            var tempFP = com.IBardLocalPath.Wrap(@"hotTestBackup\");

            // The handle is disposed as soon as it is obtained, so this step only checks that
            // ObtainFileSystemHandle returns without throwing.
            using (UserInterface.ObtainFileSystemHandle(vrPath))
            {
            }
        }
    }
}
