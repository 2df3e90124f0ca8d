/*
 * Exception type without members; only a parameterless constructor exists.
 */
using System;

namespace IBardCommon.Paths
{
    public class PathTooLongException : Exception
    {
    }
}
