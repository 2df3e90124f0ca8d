/*
 * Immutable path value over the internal ids of cached elements, root first. Each operation builds
 * a new instance over a freshly made array. Equality, hashing and ToString all follow the id
 * sequence, so two paths with the same ids act as one dictionary key.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;

namespace IBardCoreStructure.FunctionalSubsystems.CachedFileSystem
{
    /// <summary>
    /// A path in the cached remote tree made of the elements' internal ids; the root has no ids.
    /// Compares by value.
    /// </summary>
    [Serializable]
    public class InternalPath
    {
        /// <summary>
        /// Never handed out in a mutable form: IdPath wraps it read-only.
        /// </summary>
        private readonly ulong[] ids;

        public InternalPath()
            : this(new ulong[0])
        {
        }

        public InternalPath(ulong id)
            : this(new[] { id })
        {
        }

        private InternalPath(ulong[] ids)
        {
            // Kept as given; every caller passes an array built just for this instance.
            this.ids = ids;
        }

        public ReadOnlyCollection<ulong> IdPath
        {
            get { return Array.AsReadOnly(ids); }
        }

        public ulong Last
        {
            get
            {
                if (ids.Length == 0)
                {
                    throw new InvalidOperationException("The root path has no last id");
                }
                return ids[ids.Length - 1];
            }
        }

        public InternalPath GetParent()
        {
            // The root yields null; any other path drops its last id, so /5/9 gives /5.
            return ids.Length == 0 ? null : new InternalPath(ids.Take(ids.Length - 1).ToArray());
        }

        public InternalPath Combine(ulong childId)
        {
            // Appends one id, so /5 with 9 gives /5/9 and this path stays unchanged.
            return new InternalPath(ids.Concat(new[] { childId }).ToArray());
        }

        /// <summary>
        /// True when this path is a prefix of other: other is this path or lies below it.
        /// </summary>
        public bool IsAncestorPathOf(InternalPath other)
        {
            // Example: /5 is an ancestor path of /5 and of /5/9 but not of /6/9; the root is one
            // of every path; null gives false.
            return !ReferenceEquals(other, null) && other.ids.Length >= ids.Length
                && ids.SequenceEqual(other.ids.Take(ids.Length));
        }

        public static bool operator ==(InternalPath a, InternalPath b)
        {
            if (ReferenceEquals(a, b))
            {
                return true;
            }
            if (ReferenceEquals(a, null) || ReferenceEquals(b, null))
            {
                return false;
            }
            return a.ids.SequenceEqual(b.ids);
        }

        public static bool operator !=(InternalPath a, InternalPath b)
        {
            return !(a == b);
        }

        public override bool Equals(object obj)
        {
            // An object of another type becomes null through as and so compares unequal.
            return this == obj as InternalPath;
        }

        public override int GetHashCode()
        {
            // Same ids in the same order hash alike, which matches ==; unchecked lets the running
            // value wrap instead of throwing.
            return ids.Aggregate(17, (hash, id) => unchecked(hash * 31 + id.GetHashCode()));
        }

        public override string ToString()
        {
            return "/" + string.Join("/", ids);
        }
    }
}
