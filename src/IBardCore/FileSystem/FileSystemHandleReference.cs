using IBardCoreStructure.FunctionalSubsystems.CachedFileSystem;

namespace IBardCore.FileSystem
{
    /// <summary>
    /// Who holds a named handle: a shell window (its handle) or the agent itself.
    /// Two references to the same window are the same reference.
    /// </summary>
    public class FileSystemHandleReference : IFileSystemHandleReference
    {
        public FileSystemHandleReference(uint windowComponent, bool agentTemporaryReference)
        {
            WindowComponent = windowComponent;
            AgentTemporaryReference = agentTemporaryReference;
        }

        public uint WindowComponent { get; private set; }
        public bool AgentTemporaryReference { get; private set; }

        public override bool Equals(object obj)
        {
            var other = obj as FileSystemHandleReference;
            return other != null && other.WindowComponent == WindowComponent && other.AgentTemporaryReference == AgentTemporaryReference;
        }

        public override int GetHashCode()
        {
            return (int)WindowComponent ^ (AgentTemporaryReference ? 1 : 0);
        }
    }
}
