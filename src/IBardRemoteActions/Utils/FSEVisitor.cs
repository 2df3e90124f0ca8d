using System;
using IBardCoreStructure.FunctionalSubsystems.CachedFileSystem;

namespace IBardRemoteActions.Utils
{
    /// <summary>
    /// Visitor of file system elements built from two delegates: one for files, one for directories.
    /// </summary>
    public class FSEVisitor
    {
        private readonly Action<IFile> visitFile;
        private readonly Action<IDirectory> visitDirectory;

        public FSEVisitor(Action<IFile> visitFile, Action<IDirectory> visitDirectory)
        {
            this.visitFile = visitFile;
            this.visitDirectory = visitDirectory;
        }

        public void Visit(IFile file)
        {
            visitFile(file);
        }

        public void Visit(IDirectory directory)
        {
            visitDirectory(directory);
        }
    }
}
