/*
 * Exception type adding nothing to what Exception already provides.
 */
using System;

namespace IBardCoreStructure.FunctionalSubsystems.Exceptions
{
    public class FileAlreadyExistsException : Exception
    {
    }
}
