using System;

namespace IBardCoreStructure.HighLevelLogic
{
    public enum TwoWayStatus
    {
        NotTwoWay,
        OFF,
        IsRoot,
        Descendant,
    }
}
