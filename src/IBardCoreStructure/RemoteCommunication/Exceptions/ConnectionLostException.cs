/*
 * Marker exception with no members beyond those of Exception.
 */
using System;

namespace IBardCoreStructure.RemoteCommunication.Exceptions
{
    public class ConnectionLostException : Exception
    {
    }
}
