/*
 * Carries a message and its inner exception, and is told apart from OperationFailedException only
 * by type.
 */
using System;

namespace ZaldaVia.Exceptions
{
    public class CriticalOperationFailedException : Exception
    {
        public CriticalOperationFailedException(string message, Exception inner) : base(message, inner) { }
    }
}
