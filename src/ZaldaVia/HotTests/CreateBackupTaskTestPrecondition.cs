/*
 * Precondition for CreateBackupTaskTest. If the local TestBackupPerson folder under the manager's
 * relative path is synchronized, it disables backup for the matching remote folder through the
 * interactive GUI context. It then waits 15 seconds and returns null.
 */
using System.IO;
using System.Threading;
using IBardCoreStructure.HighLevelLogic;
using IBardCoreStructure.HighLevelLogic.GUI;
using IBardCoreStructure.RemoteCommunication.Actions;
using IBardRemoteActions;
using IBardRemoteActions.ServerDirectoryService;
using Utils;
using Utils.HotTesting;
using com = IBardCommon.Paths;
using cfs = IBardCoreStructure.FunctionalSubsystems;

namespace ZaldaVia.HotTests
{
	/// <summary>
	/// Disables the backup of TestBackupPerson if it is synchronized
	/// </summary>
	public class CreateBackupTaskTestPrecondition : HotTestPrecondition
	{
		private IUserActionsFacade UserActions;
		private TaskManagementFacade TaskManagement;
		private IUserQueriesFacade UserInterface;

		public CreateBackupTaskTestPrecondition(IUserActionsFacade uaf, TaskManagementFacade tmf, IUserQueriesFacade uqf)
			: base("CreateBackupTaskTestPrecondition", TestDependency.FileSystem)
		{
			UserActions = uaf;
			TaskManagement = tmf;
			UserInterface = uqf;
		}

		protected override object FullfillInternal(HotTestManager manager)
		{
			// The local path is built from manager.RelativePath and the remote path from the
			// RemotePath precondition, and both end in TestBackupPerson.
			var tempFP = com.IBardLocalPath.Wrap( Path.Combine(manager.RelativePath, "TestBackupPerson" ) );
			var vrPath = (com.IBardVisualRemotePath)manager.AssertPrecondition("RemotePath");

			if( UserInterface.IsSynchronized( tempFP ) )
			{
				// Nothing is disabled when the folder is not synchronized; the wait below runs in
				// both cases.
				TaskManagement.DisableBackup( vrPath.Combine( "TestBackupPerson" ), GuiProviderContext.InteractiveGui );
			}

			// To make sure that everything synchs together
			Thread.Sleep( 15000 );
			return null;
		}
	}
}
