/*
 * Marker exception deriving directly from Exception, not from RSyncException.
 */
using System;

namespace IBardCoreStructure.RemoteCommunication.Exceptions.RSyncExceptions
{
    public class ScheduleNotFoundException : Exception
    {
    }
}
