/*
 * Abstract, serializable base holding a full path string fixed at construction; ToString returns
 * it unchanged.
 */
using System;

namespace IBardCommon.Paths
{
    [Serializable]
    public abstract class IBardPath
    {
        protected IBardPath(string fullPath)
        {
            FullPath = fullPath;
        }

        public string FullPath { get; private set; }

        public override string ToString()
        {
            return FullPath;
        }
    }
}
