// Stand-in for the IBard service (its web services, Spring API, rsync server and sign-in):
// the factory of its rsync actions; a session of RSyncConnector performs them on the stored state.
using IBardCoreStructure.FunctionalSubsystems.Crypt;
using IBardCoreStructure.FunctionalSubsystems.Reporting;
using IBardCoreStructure.RemoteCommunication.Actions;
using IBardCoreStructure.RemoteCommunication.Actions.Remove;
using IBardCoreStructure.RemoteCommunication.Actions.Share;
using IBardCoreStructure.RemoteCommunication.Actions.Synchronize;
using IBardCoreStructure.RemoteCommunication.Actions.Upload;
using IBardService.Actions;
using System;
using System.Collections.Generic;

namespace IBardService
{
    public class ActionsAbstractFactory : IActionsAbstractFactory
    {
        public IAddRemoteAction CreateAddNewFolderAction(long parentId, string name, EncryptionType encryptionType)
        {
            return new AddElementAction(parentId, name, encryptionType, true);
        }

        public IAddRemoteAction CreateEmptyDamagedFileAction(long parentId, string name, EncryptionType encryptionType)
        {
            return new AddElementAction(parentId, name, encryptionType, false);
        }

        public IRemoteAction CreateMoveFileAction(long elementId, long targetFolderId, bool overwrite)
        {
            return new MoveFileAction(elementId, targetFolderId, overwrite);
        }

        public IRemoteAction CreateChangeFileNameAction(long elementId, string newName)
        {
            return new ChangeFileNameAction(elementId, newName);
        }

        public IRemoteAction CreateChangeFileOwnerAction(long elementId, string owner)
        {
            return new ChangeFileOwnerAction(elementId, owner);
        }

        public IRemoteAction CreateAlterFilePrivilegesAction(long elementId, string groupName, bool groupRead, bool groupWrite, bool othersRead, bool othersWrite)
        {
            return new AlterFilePrivilegesAction(elementId, groupName, groupRead, groupWrite, othersRead, othersWrite);
        }

        public IRemoveAction CreateRemoveAction(ICollection<long> elementIds)
        {
            return new RemoveAction(elementIds);
        }

        public IRemoteAction CreateDeleteWithRevisionCheckAction(long elementId, long revision)
        {
            return new RevisionCheckedDeleteAction(elementId, revision);
        }

        public IRemoteAction CreateTurnOnVersionCtrlAction(long elementId)
        {
            return new SwitchVersionControlAction(elementId, true);
        }

        public IRemoteAction CreateTurnOffVersionCtrlAction(long elementId)
        {
            return new SwitchVersionControlAction(elementId, false);
        }

        public IRemoteAction CreateRemoveFileVersionAction(long elementId, long versionId)
        {
            return new RemovePreviousVersionAction(elementId, versionId);
        }

        public IRemoveAction CreateRemoveAllPreviousVersionsAction(ICollection<long> elementIds)
        {
            return new RemoveAllPreviousVersionsAction(elementIds);
        }

        public IAddSynchronizationRootAction CreateAddSynchronizationRootAction(long folderId, string sid, string scheduleName)
        {
            return new AddSynchronizationRootAction(folderId, sid, scheduleName);
        }

        public IRemoteAction CreateAddTwoWaySynchronizationRootAction(long folderId)
        {
            return new AddTwoWaySynchronizationRootAction(folderId);
        }

        public IRemoteAction AttachTwoWaySynchronizationRootAction(long folderId)
        {
            return new AddTwoWaySynchronizationRootAction(folderId);
        }

        public IRemoveSynchronizationRootAction CreateRemoveSynchronizationRootAction(long rootId, string sid)
        {
            return new RemoveSynchronizationRootAction(rootId, sid);
        }

        public IRemoteAction CreateUpdateSynchronizationRootAction(long rootId, string scheduleName)
        {
            return new UpdateSynchronizationRootAction(rootId, scheduleName, false);
        }

        public IUpdateSynchronizationRootAction CreateMigrateSynchronizationRootAction(string targetRemotePath, string scheduleName)
        {
            return new MigrateSynchronizationRootAction(targetRemotePath, scheduleName);
        }

        public IRemoteAction CreateUpdateDatabaseRootAction(long rootId, string scheduleName)
        {
            return new UpdateSynchronizationRootAction(rootId, scheduleName, true);
        }

        public IRemoteAction CreateUpdateOrCreateScheuldeAction(string scheduleName, string scheduleXml, string scheduleType)
        {
            return new UpdateOrCreateScheduleAction(scheduleName, scheduleXml, scheduleType);
        }

        public IRemoteAction CreateRemoveScheduleAction(string scheduleName)
        {
            return new RemoveScheduleAction(scheduleName);
        }

        public IShareWithUserAction CreateShareWithUserAction(long elementId, string userLogin, bool read, bool write)
        {
            return new ShareWithUserAction(elementId, userLogin, read, write);
        }

        public IUnshareWithUserAction CreateUnshareWithUserAction(long elementId, string userLogin)
        {
            return new UnshareWithUserAction(elementId, userLogin);
        }

        public IUnshareWithAllUsersAction CreateUnshareWithAllUsersAction(long elementId)
        {
            return new UnshareWithAllUsersAction(elementId);
        }

        public IRemoteAction CreateAddSuggestionAction(string suggestion)
        {
            return new AddSuggestionAction(suggestion);
        }

        public IRemoteAction CreateAddReportAction(string message, LogCollection logCollection, string version, string lang)
        {
            return new AddReportAction(message, logCollection, version, lang);
        }

        public IRemoteAction CreateSetAllowRemoteLogout(bool allowRemoteLogout)
        {
            return new SetAllowRemoteLogoutAction(allowRemoteLogout);
        }

        public IRemoteAction CreateSetComputerName(string sid, string computerName)
        {
            return new SetComputerNameAction(sid, computerName);
        }
    }
}
