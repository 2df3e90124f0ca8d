using IBardCommon.Paths;
using IBardCoreStructure.RemoteCommunication;
using System;
using System.Collections.Generic;
using System.Linq;

namespace IBardCoreStructure.FunctionalSubsystems.TransferTasksManagement
{
    /// <summary>
    /// Finds remote elements by their visual path, walking the names from the root through the service's listings.
    /// Names compare as the service compares them: ordinal, ignoring case.
    /// </summary>
    public class RemoteElementLocator
    {
        private readonly IRemoteDataProvider remoteDataProvider;

        public RemoteElementLocator(IRemoteDataProvider remoteDataProvider)
        {
            this.remoteDataProvider = remoteDataProvider;
        }

        /// <summary>
        /// The element at the path; null when there is none (the root itself is no element).
        /// </summary>
        public IRemoteFileData Find(IBardVisualRemotePath path)
        {
            bool userFolderFound;
            return Find(path, out userFolderFound);
        }

        /// <summary>
        /// The element at the path, or null; userFolderFound tells whether the first part (the user folder)
        /// was found at all: without it nothing can be said about the rest.
        /// </summary>
        public IRemoteFileData Find(IBardVisualRemotePath path, out bool userFolderFound)
        {
            string[] parts = path.FullPath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            userFolderFound = false;
            IRemoteFileData current = null;
            foreach (string part in parts)
            {
                if (current != null && !current.IsFolder)
                {
                    return null;
                }
                current = FindChild(current == null ? (long?)null : current.Id, part);
                if (current == null)
                {
                    return null;
                }
                userFolderFound = true;
            }
            return current;
        }

        /// <summary>
        /// The child of that name of a folder (null: of the root); null when there is none.
        /// </summary>
        public IRemoteFileData FindChild(long? folderId, string name)
        {
            return FindByName(GetChildren(folderId), name);
        }

        /// <summary>
        /// The children of a folder (null: of the root).
        /// </summary>
        public ICollection<IRemoteFileData> GetChildren(long? folderId)
        {
            return folderId.HasValue ? remoteDataProvider.GetChildren(folderId.Value) : remoteDataProvider.GetRootChildren();
        }

        /// <summary>
        /// The element of that name among the given ones; null when there is none.
        /// </summary>
        public static IRemoteFileData FindByName(IEnumerable<IRemoteFileData> elements, string name)
        {
            return elements.FirstOrDefault(e => string.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase));
        }
    }
}
