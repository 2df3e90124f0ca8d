/*
 * Declares an exception type that adds no members to Exception.
 */
using System;

namespace IBardCoreStructure.HighLevelLogic.Exceptions
{
    public class OverwriteSynchronizedElementsException : Exception
    {
    }
}
