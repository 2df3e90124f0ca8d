/*
 * Chooses how ChronRunner reads a servant's FirstRun: as UTC, or converted by its Kind.
 */
using System;

namespace Utils.Chronic
{
    public enum ChronType
    {
        None,
        UTCBased,
    }
}
