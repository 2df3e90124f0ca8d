/*
 * Derives from RSyncException, so a handler catching RSyncException also catches this.
 */
using System;

namespace IBardCoreStructure.RemoteCommunication.Exceptions.RSyncExceptions
{
    public class FileAccessDeniedException : RSyncException
    {
    }
}
