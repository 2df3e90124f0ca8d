using System;

namespace Language
{
    public static class Resource
    {
        public static string AN_DB_RemovalTime { get; set; }
        public static string CRE_EncryptionKeyNotFound { get; set; }
        public static string CRE_EncryptionPropertiesIsNull { get; set; }
        public static string CRE_ProviderTypeNotSupportedMessage { get; set; }
        public static string DBScheduleNotEfficient { get; set; }
        public static string DatabaseLocalDBCannotBeNull { get; set; }
        public static string FE_InvalidPath { get; set; }
        public static string FE_PathTooLong { get; set; }
        public static string FSM_MovingToSubdirectory { get; set; }
        public static string FilesBackupDatabaseIsNull { get; set; }
        public static string GivenIdPathDoesNotResolveToAShellObject { get; set; }
        public static string GuiProviderCannotBeNull { get; set; }
        public static string LFS_ElementDoesNotExists { get; set; }
        public static string LFS_IncompatibleElement { get; set; }
        public static string MC_DisableSynchronizationRootRequiredQuestion { get; set; }
        public static string MP_CantMoveBackupedFolderToNotRelatedBackupedFolder { get; set; }
        public static string MP_CantMoveFilesNotMyFiles { get; set; }
        public static string MP_CantMoveFilesOverIntoNotOwnedLocation { get; set; }
        public static string MP_CantMoveNonbackupedFolderToBackuped { get; set; }
        public static string MP_CantMoveTransferedElement { get; set; }
        public static string MP_CantOverwriteNotYoursFiles { get; set; }
        public static string MP_Error_TryRewriteBackupedChildOfNonbackupedElement { get; set; }
        public static string OperationFailedCriticalExceptionMessage { get; set; }
        public static string OperationFailedExceptionBecauseOfConnectionLostMessage { get; set; }
        public static string OperationFailedExceptionMessage { get; set; }
        public static string RemoteDataProviderCannotBeNull { get; set; }
        public static string ScheduleDatabaseManagerIsNull { get; set; }
        public static string ShellCfsCannotBeNull { get; set; }
        public static string SourceLocationNotExisiting { get; set; }
        public static string TT_NoWritePrivilage { get; set; }
        public static string UAF_AttemptToAddToSynchronizedDir { get; set; }
        public static string UAF_ChooseTargetRestorePlace { get; set; }
        public static string UAF_ConfirmLocalElementRename { get; set; }
        public static string UAF_ConfirmRemoveAllPreviousVersions { get; set; }
        public static string UAF_CopyAttemptToSynchronizedDir { get; set; }
        public static string UAF_ElementBackupForbiddenByFilter { get; set; }
        public static string UAF_ExtractingChunkFromOutOfRangeOffset { get; set; }
        public static string UAF_FileAcessedByOtherProcess { get; set; }
        public static string UAF_InvalidFileHandleArgument { get; set; }
        public static string UAF_SourceAndDestinationAreTheSame { get; set; }
        public static string UAF_TheElementIsAFolder { get; set; }
        public static string UAF_TransferIdAlreadyUsed { get; set; }
        public static string UAF_TransferIdNotFound { get; set; }
        public static string UAF_WrongCopyTarget { get; set; }
        public static string URL_AutoLogin { get; set; }
        public static string URL_DBScheduleNotEfficient { get; set; }
        public static string VD_WriteOperationDenied { get; set; }
        public static string UOD_OverwriteQuestion { get { return "{0} already exists. Overwrite it?"; } }
        public static string UOD_ChangeNameQuestion { get { return "Keep both, uploading under a new name instead of {0}?"; } }
    }
}
