/*
 * Declares the factory that builds one remote action object for each server-side operation: folder
 * creation, moves, renames, changes of owner and privileges, removals, version control,
 * synchronization roots, schedules, sharing, reports and account settings. Each method only builds
 * an action. The returned type is IRemoteAction or a subinterface that adds events such as
 * IdAssigned, sharing notifications or RootNodeIdOnServer. Elements are addressed by long ids.
 */
using IBardCoreStructure.FunctionalSubsystems.Crypt;
using IBardCoreStructure.FunctionalSubsystems.Reporting;
using IBardCoreStructure.RemoteCommunication.Actions.Remove;
using IBardCoreStructure.RemoteCommunication.Actions.Share;
using IBardCoreStructure.RemoteCommunication.Actions.Synchronize;
using IBardCoreStructure.RemoteCommunication.Actions.Upload;
using System;
using System.Collections.Generic;

namespace IBardCoreStructure.RemoteCommunication.Actions
{
    public interface IActionsAbstractFactory
    {
        /// <summary>
        /// The returned IAddRemoteAction raises IdAssigned with the new element's long id.
        /// </summary>
        IAddRemoteAction CreateAddNewFolderAction(long parentId, string name, EncryptionType encryptionType);
        IAddRemoteAction CreateEmptyDamagedFileAction(long parentId, string name, EncryptionType encryptionType);
        IRemoteAction CreateMoveFileAction(long elementId, long targetFolderId, bool overwrite);
        IRemoteAction CreateChangeFileNameAction(long elementId, string newName);
        IRemoteAction CreateChangeFileOwnerAction(long elementId, string owner);
        IRemoteAction CreateAlterFilePrivilegesAction(long elementId, string groupName, bool groupRead, bool groupWrite, bool othersRead, bool othersWrite);
        /// <summary>
        /// Takes a collection of ids, so a single action can remove several elements.
        /// </summary>
        IRemoveAction CreateRemoveAction(ICollection<long> elementIds);
        IRemoteAction CreateDeleteWithRevisionCheckAction(long elementId, long revision);
        IRemoteAction CreateTurnOnVersionCtrlAction(long elementId);
        IRemoteAction CreateTurnOffVersionCtrlAction(long elementId);
        IRemoteAction CreateRemoveFileVersionAction(long elementId, long versionId);
        IRemoveAction CreateRemoveAllPreviousVersionsAction(ICollection<long> elementIds);
        IAddSynchronizationRootAction CreateAddSynchronizationRootAction(long folderId, string sid, string scheduleName);
        IRemoteAction CreateAddTwoWaySynchronizationRootAction(long folderId);
        IRemoteAction AttachTwoWaySynchronizationRootAction(long folderId);
        IRemoveSynchronizationRootAction CreateRemoveSynchronizationRootAction(long rootId, string sid);
        IRemoteAction CreateUpdateSynchronizationRootAction(long rootId, string scheduleName);
        /// <summary>
        /// Addressed by a target path string instead of an id; the returned action exposes
        /// RootNodeIdOnServer.
        /// </summary>
        IUpdateSynchronizationRootAction CreateMigrateSynchronizationRootAction(string targetRemotePath, string scheduleName);
        IRemoteAction CreateUpdateDatabaseRootAction(long rootId, string scheduleName);
        /// <summary>
        /// Schedule content is passed as an XML string together with a separate type string.
        /// </summary>
        IRemoteAction CreateUpdateOrCreateScheuldeAction(string scheduleName, string scheduleXml, string scheduleType);
        IRemoteAction CreateRemoveScheduleAction(string scheduleName);
        /// <summary>
        /// Read and write are separate flags, as in ISharingPrivileges.
        /// </summary>
        IShareWithUserAction CreateShareWithUserAction(long elementId, string userLogin, bool read, bool write);
        IUnshareWithUserAction CreateUnshareWithUserAction(long elementId, string userLogin);
        IUnshareWithAllUsersAction CreateUnshareWithAllUsersAction(long elementId);
        IRemoteAction CreateAddSuggestionAction(string suggestion);
        IRemoteAction CreateAddReportAction(string message, LogCollection logCollection, string version, string lang);
        IRemoteAction CreateSetAllowRemoteLogout(bool allowRemoteLogout);
        IRemoteAction CreateSetComputerName(string sid, string computerName);
    }
}
