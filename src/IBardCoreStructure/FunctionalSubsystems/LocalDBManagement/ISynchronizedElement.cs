/*
 * One recorded element: its remote and local paths, its status and the modification date stored
 * for it.
 */
using IBardCommon.Paths;
using System;

namespace IBardCoreStructure.FunctionalSubsystems.LocalDBManagement
{
    public interface ISynchronizedElement
    {
        IBardVisualRemotePath RemotePath { get; }
        IBardLocalPath LocalPath { get; }
        SynchronizationStatus Status { get; }
        DateTime ModificationDate { get; }
    }
}
