/*
 * Read-only modification date and last transfer status of an element, as SynchronizedElement
 * provides them.
 */
using System;

namespace IBardCoreStructure.FunctionalSubsystems.LocalDBManagement
{
    public interface IRemoteElement
    {
        DateTime ModificationDate { get; }
        LastTransferStatus LastTransferStatus { get; }
    }
}
