using System;

namespace IBardCoreStructure.FunctionalSubsystems.WorkingCopies
{
    public enum LocalElementStatus
    {
        NotExists,
        DeletedOrNonexistent,
        File,
        Directory,
        Folder,
    }
}
