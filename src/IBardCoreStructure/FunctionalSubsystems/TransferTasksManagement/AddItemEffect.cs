using System;

namespace IBardCoreStructure.FunctionalSubsystems.TransferTasksManagement
{
    public enum AddItemEffect
    {
        ShareItem,
    }
}
