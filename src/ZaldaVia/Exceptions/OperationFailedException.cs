/*
 * Carries a message and the inner exception that caused the failure.
 */
using System;

namespace ZaldaVia.Exceptions
{
    public class OperationFailedException : Exception
    {
        public OperationFailedException(string message, Exception inner) : base(message, inner) { }
    }
}
