/*
 * Names the parent folder affected and whether its subtree is too.
 */
using System;

namespace IBardCoreStructure.FunctionalSubsystems.CachedFileSystem
{
    public interface ICacheChangeDescription
    {
        bool WholeSubtreeAffected { get; }
        InternalPath ParentAffected { get; }
    }
}
