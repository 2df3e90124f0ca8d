/*
 * An enumeration whose only declared member is InteractiveResponse, value zero.
 */
using System;

namespace IBardCoreStructure.FunctionalSubsystems.CachedFileSystem
{
    public enum ListenerWakeupFrequency
    {
        InteractiveResponse,
    }
}
