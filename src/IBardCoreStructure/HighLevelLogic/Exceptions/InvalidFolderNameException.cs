/*
 * Exception whose message is exactly the name string passed in.
 */
using System;

namespace IBardCoreStructure.HighLevelLogic.Exceptions
{
    public class InvalidFolderNameException : Exception
    {
        public InvalidFolderNameException(string name) : base(name) { }
    }
}
