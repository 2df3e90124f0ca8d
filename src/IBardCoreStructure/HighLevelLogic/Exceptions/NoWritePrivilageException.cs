/*
 * Exception whose message is exactly the path string passed in.
 */
using System;

namespace IBardCoreStructure.HighLevelLogic.Exceptions
{
    public class NoWritePrivilageException : Exception
    {
        public NoWritePrivilageException(string path) : base(path) { }
    }
}
