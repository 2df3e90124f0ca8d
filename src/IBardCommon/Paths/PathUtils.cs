using System;

namespace IBardCommon.Paths
{
    public static class PathUtils
    {
        public static IBardVisualRemotePath TransformDescendants(IBardVisualRemotePath remotePath, IBardLocalPath oldRoot, IBardLocalPath newRoot) { throw new NotImplementedException(); }
    }
}
