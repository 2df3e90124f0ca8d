/*
 * Empty interface that declares no members of its own.
 */
using System;

namespace IBardCoreStructure.HighLevelLogic
{
    public interface ISimplifiedUserQueriesFacade
    {
    }
}
