/*
 * Test precondition that prepares a local folder of generated files and returns its wrapped local
 * path. It first requires the "ViewPath" precondition from the manager and puts a folder named
 * after this precondition under the manager's RelativePath. The file hierarchy is generated only
 * when that folder does not exist yet. If the folder is not yet synchronized, it opens a
 * file-system handle on the view path and disposes it at once before returning the same path.
 */
using System.IO;

using Utils.HotTesting;

using IBardCommon.Paths;
using IBardCoreStructure.HighLevelLogic;
using ZaldaVia;
using ZaldaVia.HotTests;

sealed class HierarchyPrecondition:HotTestPrecondition
{

    IUserActionsFacade m_actions_facade;
    TaskManagementFacade m_task_management;
    IUserQueriesFacade m_queries;

    public HierarchyPrecondition(IUserQueriesFacade queries,IUserActionsFacade actions_facade, TaskManagementFacade task_management)
        : base("10", TestDependency.Independent)
    {
        m_queries = queries;
        m_actions_facade = actions_facade;
        m_task_management = task_management;

    }
    protected override object FullfillInternal(HotTestManager manager)
    {
        IBardVisualRemotePath visual_path = (IBardVisualRemotePath)manager.AssertPrecondition("ViewPath");
        string path=System.IO.Path.Combine(manager.RelativePath,Name);
        IBardLocalPath local_path = IBardLocalPath.Wrap(path);
        // An existing folder is reused as it is, without regenerating or checking its contents.
        if (!Directory.Exists(path))
        {
            Directory.CreateDirectory(path);

            FileHierarchy.GenerateHierarchy(path,
                    2, new ConstantDynamic(3, 5, 100));

        }

        if (m_queries.IsSynchronized(local_path))
            return local_path;


        // The empty using block only opens the handle and releases it; both return statements give
        // back the same local_path.
        using (m_queries.ObtainFileSystemHandle(visual_path))
        {
        }


        return local_path;
    }
}
