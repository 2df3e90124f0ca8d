using System;

namespace IBardCoreStructure.FunctionalSubsystems.TransferTasksManagement
{
    /// <summary>
    /// What an upload does to the local element: ShareItem moves it to the service (the local file is deleted once
    /// its upload completes, the emptied folders after the last one), CopyItem leaves it in place.
    /// </summary>
    public enum AddItemEffect
    {
        ShareItem,
        CopyItem,
    }
}
