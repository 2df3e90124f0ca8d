/*
 * Declares user-initiated actions: creating a folder with a chosen encryption type under a parent
 * handle, synchronizing a local path at once, and finding and disabling synchronization roots tied
 * to other SIDs.
 */
using IBardCommon.Paths;
using IBardCoreStructure.FunctionalSubsystems.CachedFileSystem;
using IBardCoreStructure.FunctionalSubsystems.Crypt;
using IBardCoreStructure.HighLevelLogic.GUI;
using System;
using System.Collections.Generic;

namespace IBardCoreStructure.HighLevelLogic
{
    public interface IUserActionsFacade
    {
        void CreateFolder(IFileSystemHandle parentHandle, string folderName, EncryptionType encryptionType);
        void SynchronizeNow(IBardLocalPath pathToElement, GuiProviderContext guiCtx);
        ICollection<long> GetSynchronizedRootsWithOtherSids(IBardVisualRemotePath path);
        /// <summary>
        /// Takes long root ids of the same type that GetSynchronizedRootsWithOtherSids returns, and
        /// returns a bool outcome.
        /// </summary>
        bool AskAndDisableSynchronizationOnRoots(IEnumerable<long> synchronizedRootNodes, GuiProviderContext guiCtx);
    }
}
