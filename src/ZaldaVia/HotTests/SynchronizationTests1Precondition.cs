/*
 * A hot-test precondition named "synchro1". It asserts the "machinedir" precondition, makes sure a
 * generated folder named after the precondition exists under the manager's relative path, and
 * returns that folder as a wrapped local path.
 */
using System.IO;
using IBardCommon.Paths;
using IBardCoreStructure.HighLevelLogic;
using IBardCoreStructure.FunctionalSubsystems.LocalDBManagement;
using Utils.HotTesting;
using Utils.TaskManagement;

namespace ZaldaVia.HotTests
{
	class SynchronizationTests1Precondition: HotTestPrecondition
	{
		TaskManagementFacade _tmf;
		IUserActionsFacade _uaf;
		IUserQueriesFacade _uqf;
		public SynchronizationTests1Precondition(IUserQueriesFacade uqf, IUserActionsFacade uaf, TaskManagementFacade tmf):
			base("synchro1",TestDependency.ExistsInGUI)
		{
			_uqf = uqf; _uaf = uaf; _tmf = tmf;
		}

		//Generates sync path @relativePath\synchro1 if not generated
		//returns sync path
		protected override object FullfillInternal(HotTestManager manager)
		{
			// The machinedir precondition is asserted first, and its value is the remote path used
			// for the handle below.
			IBardVisualRemotePath machinedir = (IBardVisualRemotePath)manager.AssertPrecondition("machinedir");

			var synchropath = Path.Combine(manager.RelativePath, Name);
			var IBsynchropath = IBardLocalPath.Wrap(synchropath);
			

			// The hierarchy is generated only when the folder does not exist yet; an existing
			// folder is left as it is.
			if (!Directory.Exists(synchropath) )
			{
				Directory.CreateDirectory(synchropath);
				FileHierarchy.GenerateHierarchy(synchropath, 2, new ConstantDynamic(3, 5, 100));
			}

			// An already synchronized folder is returned at once, without obtaining any handle.
			if (_uqf.IsSynchronized(IBsynchropath))
			{
				return IBsynchropath;
			}

			// The handle is obtained and released straight away by the empty using block.
			using (_uqf.ObtainFileSystemHandle(machinedir))
			{
			}


			return IBsynchropath;
		}
	}
}
