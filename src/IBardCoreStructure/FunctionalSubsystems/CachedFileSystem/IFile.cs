/*
 * Marker interface for file elements; it adds no members to IFileSystemElement.
 */
using System;

namespace IBardCoreStructure.FunctionalSubsystems.CachedFileSystem
{
    public interface IFile : IFileSystemElement
    {
    }
}
