/*
 * Exception that carries an optional message and adds no data beyond Exception.
 */
using System;

namespace IBardCoreStructure.HighLevelLogic.Exceptions
{
    public class AddToSynchronizedDirectoryException : Exception
    {
        public AddToSynchronizedDirectoryException() { }
        public AddToSynchronizedDirectoryException(string message) : base(message) { }
    }
}
