using System;

namespace IBardCommon.Paths.LocalPaths
{
    public class MountedLocalPath : IBardLocalPath
    {
        public static MountedLocalPath Wrap(string path) { throw new NotImplementedException(); }
    }
}
