/*
 * Gives the fixed application name and resolves relative paths against the folder of the entry
 * assembly. When GetEntryAssembly returns null, as it does for code started from unmanaged code,
 * this helper's own assembly is used instead.
 */
using System;
using System.IO;
using System.Reflection;

namespace iBardWpfClient.Helpers
{
    public static class AssemblyHelper
    {
        public static string ApplicationName
        {
            get { return "IBard"; }
        }

        /// <summary>
        /// The path of relativePath (either separator) under the folder of the entry assembly
        /// </summary>
        public static string GetAbsolutePath(string relativePath)
        {
            if (relativePath == null)
                throw new ArgumentNullException("relativePath");
            Assembly entry = Assembly.GetEntryAssembly() ?? typeof(AssemblyHelper).Assembly;
            string baseDirectory = Path.GetDirectoryName(entry.Location);
            // Both separators become the platform's, so "data\x.txt" and "data/x.txt" give the
            // same path.
            string relative = relativePath.Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar);
            // GetFullPath collapses ".." segments, so "../x" resolves outside the base folder; a
            // rooted relativePath is returned as given, because Path.Combine ignores the base
            // then.
            return Path.GetFullPath(Path.Combine(baseDirectory, relative));
        }
    }
}
