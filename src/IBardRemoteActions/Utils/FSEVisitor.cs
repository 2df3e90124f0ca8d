using IBardCoreStructure.FunctionalSubsystems.CachedFileSystem;
using System;

namespace IBardRemoteActions.Utils
{
    public class FSEVisitor
    {
        public FSEVisitor(Action<IFile> visitFile, Action<IDirectory> visitDirectory) { }
    }
}
