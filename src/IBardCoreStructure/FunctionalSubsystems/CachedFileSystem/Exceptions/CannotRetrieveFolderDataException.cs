/*
 * Thrown when folder contents cannot be had; the inner exception may be null.
 */
using System;

namespace IBardCoreStructure.FunctionalSubsystems.CachedFileSystem.Exceptions
{
    public class CannotRetrieveFolderDataException : Exception
    {
        public CannotRetrieveFolderDataException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
