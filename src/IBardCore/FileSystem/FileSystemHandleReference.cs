using IBardCoreStructure.FunctionalSubsystems.CachedFileSystem;
using System;

namespace IBardCore.FileSystem
{
    public class FileSystemHandleReference : IFileSystemHandleReference
    {
        public uint WindowComponent { get; set; }
        public bool AgentTemporaryReference { get; set; }
    }
}
