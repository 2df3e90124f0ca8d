/*
 * Wraps another exception and copies its message. A null inner throws NullReferenceException.
 */
using System;

namespace IBardCoreStructure.HighLevelLogic.Exceptions
{
    public class TriggerNotFoundException : Exception
    {
        public TriggerNotFoundException(Exception inner) : base(inner.Message, inner) { }
    }
}
