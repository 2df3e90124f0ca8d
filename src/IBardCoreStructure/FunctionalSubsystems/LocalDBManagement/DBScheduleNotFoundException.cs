/*
 * Exception that only passes its message through to the base Exception.
 */
using System;

namespace IBardCoreStructure.FunctionalSubsystems.LocalDBManagement
{
    public class DBScheduleNotFoundException : Exception
    {
        public DBScheduleNotFoundException(string message)
            : base(message)
        {
        }
    }
}
