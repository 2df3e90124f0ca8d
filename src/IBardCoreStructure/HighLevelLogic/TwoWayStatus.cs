/*
 * Two-way synchronization relation of a path: none, root or descendant; OFF is an alias of
 * NotTwoWay.
 */
using System;

namespace IBardCoreStructure.HighLevelLogic
{
    public enum TwoWayStatus
    {
        NotTwoWay,
        OFF = NotTwoWay,
        IsRoot,
        Descendant,
    }
}
