/*
 * Exception type with no constructors or members of its own.
 */
using System;

namespace IBardCoreStructure.FunctionalSubsystems.Exceptions
{
    public class LocalElementAlreadyExistException : Exception
    {
    }
}
