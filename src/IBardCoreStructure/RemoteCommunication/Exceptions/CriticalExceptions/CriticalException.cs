/*
 * Marker exception with no members beyond those of Exception.
 */
using System;

namespace IBardCoreStructure.RemoteCommunication.Exceptions.CriticalExceptions
{
    public class CriticalException : Exception
    {
    }
}
