/*
 * A file of the cached remote tree; all its members come from CachedElement.
 */
using IBardCoreStructure.RemoteCommunication;

namespace IBardCoreStructure.FunctionalSubsystems.CachedFileSystem
{
    internal class CachedFile : CachedElement, IFile
    {
        public CachedFile(IRemoteFileData data)
            : base(data)
        {
        }
    }
}
