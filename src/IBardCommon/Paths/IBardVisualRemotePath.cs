/*
 * Keeps a remote path as an array of name parts and builds every string form from it. The
 * constructor drops null and empty parts, so Wrap("/a//b/") equals a path made from {"a","b"}, and
 * the root has no parts. GetParent and Combine return new instances. Relation checks, equality and
 * hashing all compare parts ordinally through IsPrefixOf.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace IBardCommon.Paths
{
    /// <summary>
    /// A path in the remote tree as the user sees it: names separated by '/', the root is "/".
    /// Compares by value.
    /// </summary>
    [Serializable]
    public class IBardVisualRemotePath
    {
        private const char Separator = '/';
        private const int MaxPathLength = 256;

        /// <summary>
        /// These are the listed punctuation marks plus the control characters 0 to 31.
        /// </summary>
        private static readonly char[] invalidChars =
            new[] { '\\', '/', ':', '*', '?', '"', '<', '>', '|' }
                .Concat(Enumerable.Range(0, 32).Select(c => (char)c))
                .ToArray();

        private readonly string[] parts;

        public IBardVisualRemotePath(string[] parts)
        {
            var kept = new List<string>();
            // Null input gives the root. A part is rejected here only for containing '/'; names
            // like "." or "a:b" are kept and reported only by IsValid.
            foreach (string part in parts ?? new string[0])
            {
                if (string.IsNullOrEmpty(part))
                {
                    continue;
                }
                if (part.IndexOf(Separator) >= 0)
                {
                    throw new ArgumentException("A remote path part cannot contain '/': " + part, "parts");
                }
                kept.Add(part);
            }
            this.parts = kept.ToArray();
        }

        public static IBardVisualRemotePath Wrap(string path)
        {
            if (path == null)
            {
                throw new ArgumentNullException("path");
            }
            // Because empty entries are removed, "a/b", "/a/b" and "/a/b/" all give the same path.
            return new IBardVisualRemotePath(path.Split(new[] { Separator }, StringSplitOptions.RemoveEmptyEntries));
        }

        public static bool IsRemotePathPartValid(string part)
        {
            // A leading space passes, as in " a", but a trailing space or dot fails at the end, as
            // in "file.".
            if (string.IsNullOrEmpty(part) || part == "." || part == "..")
            {
                return false;
            }
            if (part.IndexOfAny(invalidChars) >= 0)
            {
                return false;
            }
            char last = part[part.Length - 1];
            return last != ' ' && last != '.';
        }

        public static char[] InvalidChars
        {
            // A clone is returned so that callers cannot change the shared array.
            get { return (char[])invalidChars.Clone(); }
        }

        public string FullPath
        {
            // For the root, Join yields "", so FullPath is "/". For {"a","b"} it is "/a/b".
            get { return Separator + string.Join(Separator.ToString(), parts); }
        }

        /// <summary>
        /// The path as shown to the user: relative to the root, Windows separators ("a\b").
        /// </summary>
        public string ProjectionPath
        {
            get { return string.Join("\\", parts); }
        }

        public IBardVisualRemotePath GetParent()
        {
            if (parts.Length == 0)
            {
                return null;
            }
            return new IBardVisualRemotePath(parts.Take(parts.Length - 1).ToArray());
        }

        public string GetFileName()
        {
            return parts.Length == 0 ? string.Empty : parts[parts.Length - 1];
        }

        public IBardVisualRemotePath Combine(string name)
        {
            if (name == string.Empty)
            {
                // A null name is not caught here; it fails the validity check below and the
                // message shows "null".
                return this; // a root made on the target folder itself (a custom name)
            }
            if (!IsRemotePathPartValid(name))
            {
                throw new ArgumentException("Invalid remote name: " + (name ?? "null"), "name");
            }
            return new IBardVisualRemotePath(parts.Concat(new[] { name }).ToArray());
        }

        public bool IsValid()
        {
            // The length limit counts the leading '/' and the separators, so "/abc" has length 4.
            return parts.All(IsRemotePathPartValid) && FullPath.Length <= MaxPathLength;
        }

        /// <summary>
        /// True when other lies strictly below this path.
        /// </summary>
        public bool IsAncestorOf(IBardVisualRemotePath other)
        {
            // Equal paths give false, because the part count must be strictly greater.
            return other != null && other.parts.Length > parts.Length && IsPrefixOf(other);
        }

        /// <summary>
        /// True when other stands in any of the given relations to this path (see Ancestry).
        /// </summary>
        public bool IsInRelationTo(IBardVisualRemotePath other, Ancestry relation)
        {
            if (other == null)
            {
                throw new ArgumentNullException("other");
            }
            // For example, this = /a and other = /a/b: only Descendant is set, so asking for
            // Descendant or PrefixInBoth is true and asking for Ancestor is false. Each path is a
            // Descendant of the root.
            Ancestry actual = 0;
            if (IsPrefixOf(other))
            {
                actual |= Ancestry.Descendant;
            }
            if (other.IsPrefixOf(this))
            {
                actual |= Ancestry.Ancestor;
            }
            // Mutual prefixes happen only with equal part lists, and then Equal is added beside
            // both flags.
            if (actual == (Ancestry.Descendant | Ancestry.Ancestor))
            {
                actual |= Ancestry.Equal;
            }
            return (actual & relation) != 0;
        }

        private bool IsPrefixOf(IBardVisualRemotePath other)
        {
            // This length check keeps the loop below from indexing past the end of other.parts.
            if (other.parts.Length < parts.Length)
            {
                return false;
            }
            for (int i = 0; i < parts.Length; i++)
            {
                if (!string.Equals(parts[i], other.parts[i], StringComparison.Ordinal))
                {
                    return false;
                }
            }
            return true;
        }

        public static bool operator ==(IBardVisualRemotePath a, IBardVisualRemotePath b)
        {
            if (ReferenceEquals(a, b))
            {
                return true;
            }
            if (ReferenceEquals(a, null) || ReferenceEquals(b, null))
            {
                return false;
            }
            // Equal lengths plus a prefix match means all parts match ordinally, so the comparison
            // is case-sensitive.
            return a.parts.Length == b.parts.Length && a.IsPrefixOf(b);
        }

        public static bool operator !=(IBardVisualRemotePath a, IBardVisualRemotePath b)
        {
            return !(a == b);
        }

        public override bool Equals(object obj)
        {
            // Any object that is not a path converts to null, which gives false because this is
            // never null.
            return this == obj as IBardVisualRemotePath;
        }

        public override int GetHashCode()
        {
            int hash = 17;
            foreach (string part in parts)
            {
                // Ordinal part hashes keep equal paths hashing alike, matching ==. Unchecked lets
                // the arithmetic wrap on overflow.
                hash = unchecked(hash * 31 + StringComparer.Ordinal.GetHashCode(part));
            }
            return hash;
        }

        public override string ToString()
        {
            return FullPath;
        }
    }
}
