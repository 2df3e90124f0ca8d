/*
 * Decides which local paths, judged with their file-system info, a task lets through; each filter
 * carries a numeric id.
 */
using IBardCommon.Paths;
using IBardCoreStructure.FunctionalSubsystems.WorkingCopies;
using System;

namespace IBardCoreStructure.FunctionalSubsystems.LocalDBManagement
{
    public interface IFilter
    {
        long Id { get; }
        bool Allow(IBardLocalPath localPath, IFSInfo info);
    }
}
