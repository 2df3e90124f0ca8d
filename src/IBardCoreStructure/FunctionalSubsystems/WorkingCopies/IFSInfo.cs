/*
 * Declares the read-only view of one local element: its path, its kind and its last write time.
 */
using IBardCommon.Paths;
using System;

namespace IBardCoreStructure.FunctionalSubsystems.WorkingCopies
{
    public interface IFSInfo
    {
        IBardLocalPath LocalPath { get; }
        LocalElementStatus Status { get; }
        DateTime LastWriteTime { get; }
    }
}
