/*
 * Thrown with the id of an element that is not a file.
 */
using System;

namespace IBardCoreStructure.FunctionalSubsystems.CachedFileSystem.Exceptions
{
    public class FileSystemElementIsNotFile : Exception
    {
        public FileSystemElementIsNotFile(ulong internalId) : base("Element " + internalId + " is not a file") { }
    }
}
