using IBardCommon.Paths;
using IBardCoreStructure.RemoteCommunication;
using System;
using System.Collections.Generic;
using System.Linq;

namespace IBardCoreStructure.HighLevelLogic.BGSynchronizationManagement
{
    /// <summary>
    /// Finds remote elements by their visual path (first part: the user folder), one folder listing per part.
    /// </summary>
    public static class RemoteTreeLocator
    {
        /// <summary>
        /// The element at remotePath, or null when it is missing. userFolderFound tells whether the first
        /// part (the user folder) was found at all: without it nothing can be said about the rest.
        /// </summary>
        public static IRemoteFileData Find(IRemoteDataProvider remoteDataProvider, IBardVisualRemotePath remotePath, out bool userFolderFound)
        {
            string[] parts = remotePath.FullPath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            userFolderFound = false;
            if (parts.Length == 0)
            {
                return null;
            }
            IRemoteFileData current = FindByName(remoteDataProvider.GetRootChildren(), parts[0]);
            if (current == null)
            {
                return null;
            }
            userFolderFound = true;
            for (int i = 1; i < parts.Length && current != null; i++)
            {
                if (!current.IsFolder)
                {
                    return null;
                }
                current = FindByName(remoteDataProvider.GetChildren(current.Id), parts[i]);
            }
            return current;
        }

        public static IRemoteFileData Find(IRemoteDataProvider remoteDataProvider, IBardVisualRemotePath remotePath)
        {
            bool userFolderFound;
            return Find(remoteDataProvider, remotePath, out userFolderFound);
        }

        public static IRemoteFileData FindByName(IEnumerable<IRemoteFileData> elements, string name)
        {
            return elements.FirstOrDefault(e => string.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase));
        }
    }
}
