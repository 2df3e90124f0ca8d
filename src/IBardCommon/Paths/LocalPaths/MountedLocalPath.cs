using System;

namespace IBardCommon.Paths.LocalPaths
{
    /// <summary>
    /// A local path on a mounted file system: the form IBardLocalPath.Wrap gives, so that
    /// parents and combinations of wrapped paths are mounted paths too.
    /// </summary>
    [Serializable]
    public class MountedLocalPath : IBardLocalPath
    {
        private MountedLocalPath(string path)
            : base(path)
        {
        }

        public static new MountedLocalPath Wrap(string path)
        {
            return path == null ? null : new MountedLocalPath(path);
        }
    }
}
