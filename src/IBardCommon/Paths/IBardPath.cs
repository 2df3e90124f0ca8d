using System;

namespace IBardCommon.Paths
{
    public abstract class IBardPath
    {
        public string FullPath { get; set; }
    }
}
