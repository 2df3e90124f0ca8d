/*
 * A folder element: its special type, its subfolders and files, child lookup by id or name, and a
 * free file name to use among its children.
 */
using System;
using System.Collections.Generic;

namespace IBardCoreStructure.FunctionalSubsystems.CachedFileSystem
{
    public interface IDirectory : IFileSystemElement
    {
        SpecialFileType FileType { get; }
        IEnumerable<IDirectory> Subdirectories { get; }
        IEnumerable<IFile> Files { get; }
        IFileSystemElement GetChildIfExists(ulong internalId);
        IFileSystemElement GetChildIfExists(string name);
        string CreateNewFileName(string proposedName);
    }
}
