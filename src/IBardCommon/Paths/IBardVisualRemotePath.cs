using System;

namespace IBardCommon.Paths
{
    public class IBardVisualRemotePath
    {
        public IBardVisualRemotePath(string[] parts) { }
        public static IBardVisualRemotePath Wrap(string path) { throw new NotImplementedException(); }
        public static bool IsRemotePathPartValid(string part) { throw new NotImplementedException(); }
        public static char[] InvalidChars { get; set; }
        public string FullPath { get; set; }
        public string ProjectionPath { get; set; }
        public IBardVisualRemotePath GetParent() { throw new NotImplementedException(); }
        public string GetFileName() { throw new NotImplementedException(); }
        public IBardVisualRemotePath Combine(string name) { throw new NotImplementedException(); }
        public bool IsValid() { throw new NotImplementedException(); }
        public bool IsAncestorOf(IBardVisualRemotePath other) { throw new NotImplementedException(); }
        public bool IsInRelationTo(IBardVisualRemotePath other, Ancestry relation) { throw new NotImplementedException(); }
        public static bool operator ==(IBardVisualRemotePath a, IBardVisualRemotePath b) { throw new NotImplementedException(); }
        public static bool operator !=(IBardVisualRemotePath a, IBardVisualRemotePath b) { throw new NotImplementedException(); }
    }
}
