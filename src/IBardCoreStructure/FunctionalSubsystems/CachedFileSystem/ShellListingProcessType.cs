/*
 * Two values: ImportantlyCounted has underlying value 0 and Ignored 1.
 */
using System;

namespace IBardCoreStructure.FunctionalSubsystems.CachedFileSystem
{
    public enum ShellListingProcessType
    {
        ImportantlyCounted,
        Ignored,
    }
}
