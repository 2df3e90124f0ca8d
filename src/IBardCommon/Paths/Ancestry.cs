using System;

namespace IBardCommon.Paths
{
    /// <summary>
    /// Relations of another path to this one, as asked by IBardVisualRemotePath.IsInRelationTo;
    /// a combination of flags means "any of them".
    /// Equal: the other path is this path.
    /// Descendant: this path is a prefix of the other one (the other path is this path or lies below it).
    /// Ancestor: the other path is a prefix of this one (the other path is this path or lies above it).
    /// The second vocabulary names the same values.
    /// </summary>
    [Flags]
    public enum Ancestry
    {
        Equal = 1,
        Descendant = 2,
        Ancestor = 4,
        Prefix = Descendant,
        PrefixInBoth = Descendant | Ancestor,
        SamePath = Equal,
        Suffix = Ancestor,
    }
}
