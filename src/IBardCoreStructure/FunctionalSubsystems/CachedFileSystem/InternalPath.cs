using System;
using System.Collections.ObjectModel;

namespace IBardCoreStructure.FunctionalSubsystems.CachedFileSystem
{
    public class InternalPath
    {
        public InternalPath() { }
        public InternalPath(ulong id) { }
        public ReadOnlyCollection<ulong> IdPath { get; set; }
        public ulong Last { get; set; }
        public InternalPath GetParent() { throw new NotImplementedException(); }
        public InternalPath Combine(ulong childId) { throw new NotImplementedException(); }
        public bool IsAncestorPathOf(InternalPath other) { throw new NotImplementedException(); }
        public static bool operator ==(InternalPath a, InternalPath b) { throw new NotImplementedException(); }
        public static bool operator !=(InternalPath a, InternalPath b) { throw new NotImplementedException(); }
        public override bool Equals(object obj) { throw new NotImplementedException(); }
    }
}
