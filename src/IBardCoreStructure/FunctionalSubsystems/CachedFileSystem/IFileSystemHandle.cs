/*
 * Disposable handle on one element of the cached tree: it yields the element, its directory
 * contents and its remote and internal paths, refreshes at a priority and accepts a visitor.
 */
using IBardCommon.Paths;
using IBardRemoteActions.Utils;
using System;

namespace IBardCoreStructure.FunctionalSubsystems.CachedFileSystem
{
    public interface IFileSystemHandle : IDisposable
    {
        IFileSystemElement GetElement(RefreshPriority priority = RefreshPriority.ElementsOnly);
        IDirectory GetContents();
        IBardVisualRemotePath GetRemotePath();
        InternalPath GetInternalPath();
        void Refresh(RefreshPriority priority);
        void Accept(FSEVisitor visitor);
        void Close();
    }
}
