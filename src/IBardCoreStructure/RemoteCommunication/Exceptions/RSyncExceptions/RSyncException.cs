/*
 * Base exception for FileAccessDeniedException; it adds no members itself.
 */
using System;

namespace IBardCoreStructure.RemoteCommunication.Exceptions.RSyncExceptions
{
    public class RSyncException : Exception
    {
    }
}
