using System;

namespace IBardCoreStructure.FunctionalSubsystems.CachedFileSystem.Exceptions
{
    public class CannotRetrieveFolderDataException : Exception
    {
    }
}
