/*
 * Kinds of local element. The aliases share values, so NotExists equals DeletedOrNonexistent and
 * Directory equals Folder.
 */
using System;

namespace IBardCoreStructure.FunctionalSubsystems.WorkingCopies
{
    public enum LocalElementStatus
    {
        NotExists,
        DeletedOrNonexistent = NotExists,
        File,
        Directory,
        Folder = Directory,
    }
}
