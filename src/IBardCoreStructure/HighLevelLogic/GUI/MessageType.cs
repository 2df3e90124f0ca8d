/*
 * Message severity used by CollectedError; Warning is the only value defined.
 */
using System;

namespace IBardCoreStructure.HighLevelLogic.GUI
{
    public enum MessageType
    {
        Warning,
    }
}
