/*
 * Exception whose message is just the given path of the remote element.
 */
using System;

namespace IBardCoreStructure.FunctionalSubsystems.Exceptions
{
    public class RemoteElementAlreadyExistException : Exception
    {
        public RemoteElementAlreadyExistException(string path) : base(path) { }
    }
}
