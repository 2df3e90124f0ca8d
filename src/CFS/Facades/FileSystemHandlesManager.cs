using IBardCommon.Paths;
using IBardCoreStructure.FunctionalSubsystems.CachedFileSystem;
using System;

namespace CFS.Facades
{
    public class FileSystemHandlesManager
    {
        public IFileSystemHandle ObtainHandle(InternalPath idPath) { throw new NotImplementedException(); }
        public IFileSystemHandle ObtainHandle(IBardVisualRemotePath remotePath) { throw new NotImplementedException(); }
        public void CheckPath(InternalPath idPath) { throw new NotImplementedException(); }
        public void AddChangeListener(CacheChangedCallback listener, ListenerWakeupFrequency frequency) { throw new NotImplementedException(); }
        public void NotifySharingStatusChange(InternalPath idPath) { throw new NotImplementedException(); }
        public void NotifyChangeInNotSharingParent(IBardVisualRemotePath path) { throw new NotImplementedException(); }
        public void Terminate() { throw new NotImplementedException(); }
    }
}
