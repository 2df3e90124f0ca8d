/*
 * Marker exception with no members beyond those of Exception.
 */
using System;

namespace IBardCoreStructure.HighLevelLogic.Exceptions
{
    public class FileVersionNotFoundException : Exception
    {
    }
}
