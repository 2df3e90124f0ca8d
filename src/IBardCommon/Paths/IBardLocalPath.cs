using System;

namespace IBardCommon.Paths
{
    public class IBardLocalPath : IBardPath
    {
        public static IBardLocalPath Wrap(string path) { throw new NotImplementedException(); }
        public IBardLocalPath GetParent() { throw new NotImplementedException(); }
        public string GetFileName() { throw new NotImplementedException(); }
        public IBardLocalPath Combine(string name) { throw new NotImplementedException(); }
        public bool IsAncestorOf(IBardLocalPath other) { throw new NotImplementedException(); }
        public string[] Split() { throw new NotImplementedException(); }
        public static bool operator ==(IBardLocalPath a, IBardLocalPath b) { throw new NotImplementedException(); }
        public static bool operator !=(IBardLocalPath a, IBardLocalPath b) { throw new NotImplementedException(); }
    }
}
