/*
 * Declares one read-only uint, WindowComponent, that implementers must expose.
 */
using System;

namespace IBardCoreStructure.FunctionalSubsystems.CachedFileSystem
{
    public interface IFileSystemHandleReference
    {
        uint WindowComponent { get; }
    }
}
