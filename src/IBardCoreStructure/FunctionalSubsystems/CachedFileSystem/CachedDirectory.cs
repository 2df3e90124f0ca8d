/*
 * A folder of the cached remote tree that asks the manager for its children by its own internal
 * path each time they are read. The results are copied to lists, so each property read reflects
 * the cache at that moment. Name-based lookup goes through the manager's FindChild, while the id
 * lookup scans the listing. New file names are checked against the names of the current children.
 */
using CFS.Facades;
using IBardCoreStructure.RemoteCommunication;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace IBardCoreStructure.FunctionalSubsystems.CachedFileSystem
{
    /// <summary>
    /// A folder of the cached remote tree; its children come from the cache's listing of its internal path.
    /// </summary>
    internal class CachedDirectory : CachedElement, IDirectory
    {
        private readonly FileSystemHandlesManager manager;
        private readonly InternalPath idPath;

        public CachedDirectory(FileSystemHandlesManager manager, InternalPath idPath, IRemoteFileData data)
            : base(data)
        {
            this.manager = manager;
            this.idPath = idPath;
        }

        public SpecialFileType FileType
        {
            // The virtual root, which has no data, and folders without a type both report
            // SpecialFileType.None.
            get { return Data == null || !Data.FileType.HasValue ? SpecialFileType.None : Data.FileType.Value; }
        }

        public IEnumerable<IDirectory> Subdirectories
        {
            // ToList takes a snapshot, so iterating the result does not query the manager again.
            get { return manager.GetChildren(idPath).OfType<IDirectory>().ToList(); }
        }

        public IEnumerable<IFile> Files
        {
            get { return manager.GetChildren(idPath).OfType<IFile>().ToList(); }
        }

        public IFileSystemElement GetChildIfExists(ulong internalId)
        {
            // This is a linear scan of the current children; it returns null when no child has
            // that id.
            return manager.GetChildren(idPath).FirstOrDefault(child => child.InternalId == internalId);
        }

        public IFileSystemElement GetChildIfExists(string name)
        {
            return manager.FindChild(idPath, name);
        }

        public string CreateNewFileName(string proposedName)
        {
            return CreateNewFileName(proposedName, manager.GetChildren(idPath).Select(child => child.Name));
        }

        /// <summary>
        /// The proposed name when no taken name is it (ignoring case), otherwise the first free "name (n).ext" from n = 2.
        /// </summary>
        internal static string CreateNewFileName(string proposedName, IEnumerable<string> takenNames)
        {
            // Names are compared ignoring case, so "Report.TXT" blocks "report.txt".
            var taken = new HashSet<string>(takenNames, StringComparer.OrdinalIgnoreCase);
            if (!taken.Contains(proposedName))
            {
                return proposedName;
            }
            // Example: "a.txt" with "a.txt" and "A (2).TXT" taken gives extension ".txt" and stem
            // "a". "a (2).txt" is taken ignoring case, so "a (3).txt" is returned. A name without
            // an extension, such as "folder", becomes "folder (2)".
            string extension = Path.GetExtension(proposedName);
            string stem = proposedName.Substring(0, proposedName.Length - extension.Length);
            // The loop ends because the set of taken names is finite.
            for (int n = 2; ; n++)
            {
                string candidate = stem + " (" + n + ")" + extension;
                if (!taken.Contains(candidate))
                {
                    return candidate;
                }
            }
        }
    }
}
