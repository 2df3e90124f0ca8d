/*
 * Declares a folder entry that also lists its child files and subfolders.
 */
using System;

namespace IBardCoreStructure.FunctionalSubsystems.WorkingCopies
{
    public interface IFSDirectoryInfo : IFSInfo
    {
        string Name { get; }
        IFSInfo[] GetFiles();
        IFSDirectoryInfo[] GetDirectories();
    }
}
