/*
 * Set of server page addresses, each exposed as a string.
 */
using System;

namespace IBardCoreStructure.RemoteCommunication
{
    public interface IURLs
    {
        string AutoLoginURL { get; }
        string DBScheduleNotEfficientURL { get; }
    }
}
