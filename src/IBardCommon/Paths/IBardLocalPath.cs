/*
 * A local path that is normalized once in the constructor and then compared by value. Parents and
 * combined paths are built through Wrap, so they are MountedLocalPath instances too. Equality,
 * hashing, prefix tests and ancestry all use the same case rule, so paths that compare equal also
 * hash equally and work as dictionary keys.
 */
using System;
using System.IO;
using IBardCommon.Paths.LocalPaths;

namespace IBardCommon.Paths
{
    /// <summary>
    /// A path of the local file system (the operating system's own form, System.IO.Path separators).
    /// Compares by value: case-insensitively where the separator is '\' (Windows), case-sensitively elsewhere.
    /// </summary>
    [Serializable]
    public class IBardLocalPath : IBardPath
    {
        private static readonly char Separator = Path.DirectorySeparatorChar;
        /// <summary>
        /// Comparison and GetHashCode both follow this flag; if they used different rules, equal
        /// paths could get different hashes.
        /// </summary>
        private static readonly bool IgnoreCase = Path.DirectorySeparatorChar == '\\';

        protected IBardLocalPath(string path)
            : base(Normalize(path))
        {
        }

        public static IBardLocalPath Wrap(string path)
        {
            return MountedLocalPath.Wrap(path);
        }

        public IBardLocalPath GetParent()
        {
            string parent = Path.GetDirectoryName(FullPath);
            // Path.GetDirectoryName gives null or empty for a root such as "C:\" or "/", so the
            // parent of a root is null.
            return string.IsNullOrEmpty(parent) ? null : Wrap(parent);
        }

        public string GetFileName()
        {
            return Path.GetFileName(FullPath);
        }

        public IBardLocalPath Combine(string name)
        {
            if (name == null)
            {
                throw new ArgumentNullException("name");
            }
            // Each accepted name adds exactly one level: a separator would add more, and "." or
            // ".." would stay put or climb.
            if (name.Length == 0 || name == "." || name == ".."
                || name.IndexOf(Separator) >= 0 || name.IndexOf(Path.AltDirectorySeparatorChar) >= 0)
            {
                throw new ArgumentException("Invalid local name: " + name, "name");
            }
            // Only a root keeps its trailing separator, so "C:\" plus "a" gives "C:\a" and "C:\x"
            // plus "a" gives "C:\x\a".
            return Wrap(EndsWithSeparator(FullPath) ? FullPath + name : FullPath + Separator + name);
        }

        /// <summary>
        /// True when other lies strictly below this path.
        /// </summary>
        public bool IsAncestorOf(IBardLocalPath other)
        {
            if (ReferenceEquals(other, null) || other.FullPath.Length <= FullPath.Length
                || !other.FullPath.StartsWith(FullPath, Comparison))
            {
                return false;
            }
            // A shared prefix is not enough. "C:\a" is not an ancestor of "C:\ab", because the
            // character at index 4 is 'b'. It is an ancestor of "C:\a\b". A root such as "C:\"
            // already ends with the separator.
            return EndsWithSeparator(FullPath) || other.FullPath[FullPath.Length] == Separator;
        }

        public string[] Split()
        {
            return FullPath.Split(new[] { Separator }, StringSplitOptions.RemoveEmptyEntries);
        }

        public static bool operator ==(IBardLocalPath a, IBardLocalPath b)
        {
            if (ReferenceEquals(a, b))
            {
                return true;
            }
            if (ReferenceEquals(a, null) || ReferenceEquals(b, null))
            {
                return false;
            }
            return string.Equals(a.FullPath, b.FullPath, Comparison);
        }

        public static bool operator !=(IBardLocalPath a, IBardLocalPath b)
        {
            return !(a == b);
        }

        public override bool Equals(object obj)
        {
            return this == obj as IBardLocalPath;
        }

        public override int GetHashCode()
        {
            return (IgnoreCase ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal).GetHashCode(FullPath);
        }

        private static StringComparison Comparison
        {
            get { return IgnoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal; }
        }

        private static bool EndsWithSeparator(string path)
        {
            return path.Length > 0 && path[path.Length - 1] == Separator;
        }

        // One separator form, no doubled separators, no trailing separator except in a root ("/", "C:\").
        private static string Normalize(string path)
        {
            if (path == null)
            {
                throw new ArgumentNullException("path");
            }
            if (path.Trim().Length == 0)
            {
                throw new ArgumentException("Empty local path", "path");
            }
            path = path.Replace(Path.AltDirectorySeparatorChar, Separator);
            string root = Path.GetPathRoot(path) ?? string.Empty;
            // Example: "C:/a//b/" becomes "C:\a\b\" after the replace; the root is "C:\" and the
            // rest is ["a","b"], giving "C:\a\b". A bare "C:\" has no rest and stays "C:\".
            string[] rest = path.Substring(root.Length).Split(new[] { Separator }, StringSplitOptions.RemoveEmptyEntries);
            // For "\\server\share\x", the root "\\server\share" is followed by '\' and gains it,
            // giving "\\server\share\x".
            if (rest.Length > 0 && !EndsWithSeparator(root) && path[root.Length] == Separator)
            {
                // a share's root ("\\server\share") ends without the separator that follows it
                root += Separator;
            }
            return root + string.Join(Separator.ToString(), rest);
        }
    }
}
