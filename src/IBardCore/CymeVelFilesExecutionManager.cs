using IBardCommon.Paths.LocalPaths;
using System;

namespace IBardCore
{
    public class CymeVelFilesExecutionManager
    {
        public MountedLocalPath PrepareExecutionDownload(string internalName) { throw new NotImplementedException(); }
    }
}
