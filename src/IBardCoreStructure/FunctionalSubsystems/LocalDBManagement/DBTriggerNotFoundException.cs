/*
 * Exception carrying nothing but a message, handed to the Exception constructor.
 */
using System;

namespace IBardCoreStructure.FunctionalSubsystems.LocalDBManagement
{
    public class DBTriggerNotFoundException : Exception
    {
        public DBTriggerNotFoundException(string message)
            : base(message)
        {
        }
    }
}
