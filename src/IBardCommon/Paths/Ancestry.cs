using System;

namespace IBardCommon.Paths
{
    [Flags]
    public enum Ancestry
    {
        Equal,
        Descendant,
        Ancestor,
        Prefix,
        PrefixInBoth,
        SamePath,
        Suffix,
    }
}
