/*
 * A message handed to the user; HasMessage tells whether it holds one.
 */
using System;

namespace IBardCoreStructure.HighLevelLogic
{
    public interface IUserMessage
    {
        bool HasMessage { get; }
    }
}
