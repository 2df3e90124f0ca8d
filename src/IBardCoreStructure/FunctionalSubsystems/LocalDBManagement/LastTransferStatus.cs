/*
 * Outcome stored with each recorded element for its last transfer.
 */
using System;

namespace IBardCoreStructure.FunctionalSubsystems.LocalDBManagement
{
    public enum LastTransferStatus
    {
        Cancelled,
        Succeeded,
    }
}
