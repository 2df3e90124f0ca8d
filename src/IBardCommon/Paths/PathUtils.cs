using System;
using System.Linq;

namespace IBardCommon.Paths
{
    public static class PathUtils
    {
        /// <summary>
        /// Maps a local path below a synchronization root to its remote path: remotePath is where the
        /// local oldRoot is kept, newRoot is oldRoot or a local path below it; the result is remotePath
        /// followed by the names that lead from oldRoot down to newRoot.
        /// </summary>
        public static IBardVisualRemotePath TransformDescendants(IBardVisualRemotePath remotePath, IBardLocalPath oldRoot, IBardLocalPath newRoot)
        {
            if (remotePath == null || oldRoot == null || newRoot == null)
            {
                throw new ArgumentNullException(remotePath == null ? "remotePath" : oldRoot == null ? "oldRoot" : "newRoot");
            }
            if (oldRoot == newRoot)
            {
                return remotePath;
            }
            if (!oldRoot.IsAncestorOf(newRoot))
            {
                throw new ArgumentException(newRoot.FullPath + " is not below " + oldRoot.FullPath, "newRoot");
            }
            return newRoot.Split().Skip(oldRoot.Split().Length).Aggregate(remotePath, (path, name) => path.Combine(name));
        }
    }
}
