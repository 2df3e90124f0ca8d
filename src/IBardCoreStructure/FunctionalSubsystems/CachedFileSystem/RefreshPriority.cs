/*
 * Refresh levels for IFileSystemHandle; ElementsOnly is the single value and the default.
 */
using System;

namespace IBardCoreStructure.FunctionalSubsystems.CachedFileSystem
{
    public enum RefreshPriority
    {
        ElementsOnly,
    }
}
