/*
 * Exception subclass with no members of its own; parameterless construction only.
 */
using System;

namespace IBardCore.Communication.WebServices.Exceptions
{
    public class SessionForciblyClosedException : Exception
    {
    }
}
