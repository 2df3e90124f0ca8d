/*
 * Thrown for a remote element that is missing; the message puts a fixed text before the given
 * path.
 */
using System;

namespace IBardCoreStructure.FunctionalSubsystems.Exceptions
{
    public class FileSystemElementNotFoundException : Exception
    {
        public FileSystemElementNotFoundException(string path)
            : base("The remote element does not exist: " + path)
        {
        }
    }
}
