/*
 * Static table of the program's user-facing texts. Each property returns a fixed string literal,
 * so reading one needs no lookup and never yields null. A few texts are format strings with
 * {0}-style placeholders that callers fill in with string.Format, as the overwrite decision
 * providers do with a path.
 */
namespace Language
{
    /// <summary>
    /// The program's texts (English)
    /// </summary>
    public static class Resource
    {
        /// <summary>
        /// A label rather than a sentence: it ends with a colon and a space so that a millisecond
        /// value can be appended directly.
        /// </summary>
        public static string AN_DB_RemovalTime { get { return "Database removal time [ms]: "; } }
        /// <summary>
        /// The three encryption texts below are plain messages with no placeholders.
        /// </summary>
        public static string CRE_EncryptionKeyNotFound { get { return "The encryption key was not found."; } }
        public static string CRE_EncryptionPropertiesIsNull { get { return "The encryption properties are null."; } }
        public static string CRE_ProviderTypeNotSupportedMessage { get { return "Encryption is not available for this account."; } }
        /// <summary>{0}: the page explaining it, {1}: that page without its anchor</summary>
        public static string DBScheduleNotEfficient { get { return "The database backup schedule is not efficient. See {0} (page {1})."; } }
        /// <summary>
        /// Messages of this shape report that a required dependency was null; none of them take
        /// arguments.
        /// </summary>
        public static string DatabaseLocalDBCannotBeNull { get { return "The synchronization database cannot be null."; } }
        /// <summary>
        /// Path validation messages; neither names the offending path, so a caller that wants the
        /// path in the text has to add it.
        /// </summary>
        public static string FE_InvalidPath { get { return "The path is not valid."; } }
        public static string FE_PathTooLong { get { return "The path is too long."; } }
        public static string FSM_MovingToSubdirectory { get { return "A folder cannot be moved into its own subfolder."; } }
        public static string FilesBackupDatabaseIsNull { get { return "The files backup database cannot be null."; } }
        public static string GivenIdPathDoesNotResolveToAShellObject { get { return "The given id path does not resolve to a remote element."; } }
        public static string GuiProviderCannotBeNull { get { return "The GUI provider cannot be null."; } }
        public static string LFS_ElementDoesNotExists { get { return "The element does not exist in the synchronization database."; } }
        public static string LFS_IncompatibleElement { get { return "The element belongs to another synchronization database."; } }
        /// <summary>
        /// Worded as a question for a yes/no dialog, unlike the error messages around it.
        /// </summary>
        public static string MC_DisableSynchronizationRootRequiredQuestion { get { return "This operation requires disabling the backup of some folders. Continue?"; } }
        /// <summary>
        /// The MP_ texts below describe refused moves and overwrites; each is a complete sentence
        /// with no placeholder.
        /// </summary>
        public static string MP_CantMoveBackupedFolderToNotRelatedBackupedFolder { get { return "A backed-up element cannot be moved into a backed-up folder that is not related to it."; } }
        public static string MP_CantMoveFilesNotMyFiles { get { return "You cannot move files you do not own."; } }
        public static string MP_CantMoveFilesOverIntoNotOwnedLocation { get { return "You cannot move files into a location you do not own."; } }
        public static string MP_CantMoveNonbackupedFolderToBackuped { get { return "An element that is not backed up cannot be moved into a backed-up folder."; } }
        public static string MP_CantMoveTransferedElement { get { return "An element that is being transferred cannot be moved."; } }
        public static string MP_CantOverwriteNotYoursFiles { get { return "You cannot overwrite files you do not own."; } }
        public static string MP_Error_TryRewriteBackupedChildOfNonbackupedElement { get { return "Cannot overwrite an element inside a backed-up folder."; } }
        /// <summary>
        /// The three operation-failed messages: critical error, lost connection, and plain failure.
        /// </summary>
        public static string OperationFailedCriticalExceptionMessage { get { return "The operation failed with a critical error."; } }
        public static string OperationFailedExceptionBecauseOfConnectionLostMessage { get { return "The operation failed because the connection was lost."; } }
        public static string OperationFailedExceptionMessage { get { return "The operation failed."; } }
        public static string RemoteDataProviderCannotBeNull { get { return "The remote data provider cannot be null."; } }
        public static string ScheduleDatabaseManagerIsNull { get { return "The schedule database manager cannot be null."; } }
        public static string ShellCfsCannotBeNull { get { return "The remote file system cannot be null."; } }
        public static string SourceLocationNotExisiting { get { return "The source location does not exist."; } }
        public static string TT_NoWritePrivilage { get { return "You have no write privilege on the target folder."; } }
        /// <summary>
        /// UAF_ texts start here; apart from UAF_ConfirmLocalElementRename, which takes the local
        /// path as {0}, none of them has a placeholder.
        /// </summary>
        public static string UAF_AttemptToAddToSynchronizedDir { get { return "Elements cannot be added to a backed-up folder."; } }
        public static string UAF_ChooseTargetRestorePlace { get { return "The original location does not exist. Choose where to restore to."; } }
        /// <summary>{0}: the local path</summary>
        public static string UAF_ConfirmLocalElementRename { get { return "The local element {0} will be renamed too. Continue?"; } }
        /// <summary>
        /// A yes/no question, like UAF_ConfirmLocalElementRename above it.
        /// </summary>
        public static string UAF_ConfirmRemoveAllPreviousVersions { get { return "Remove all previous versions?"; } }
        public static string UAF_CopyAttemptToSynchronizedDir { get { return "Elements cannot be copied into a backed-up folder."; } }
        public static string UAF_ElementBackupForbiddenByFilter { get { return "The backup filter does not allow this element."; } }
        /// <summary>
        /// Messages for rejected transfer and file arguments follow; they state the rule that was
        /// broken, not the values involved.
        /// </summary>
        public static string UAF_ExtractingChunkFromOutOfRangeOffset { get { return "The chunk offset is out of the file's range."; } }
        public static string UAF_FileAcessedByOtherProcess { get { return "The file is used by another process."; } }
        public static string UAF_InvalidFileHandleArgument { get { return "The file handle is not valid."; } }
        public static string UAF_SourceAndDestinationAreTheSame { get { return "The source and the destination are the same."; } }
        public static string UAF_TheElementIsAFolder { get { return "The element is a folder."; } }
        /// <summary>
        /// These two form a pair: one for a transfer id that is reused, the other for an id that is
        /// unknown.
        /// </summary>
        public static string UAF_TransferIdAlreadyUsed { get { return "The transfer id is already used."; } }
        public static string UAF_TransferIdNotFound { get { return "The transfer id was not found."; } }
        public static string UAF_WrongCopyTarget { get { return "The target is not a folder."; } }
        /// <summary>
        /// Second question of UploadOverwriteDecisionProvider, asked only after the overwrite
        /// question got a non-Yes answer. {0} is the remote path, and a non-Yes answer here sets
        /// UserCancelled.
        /// </summary>
        public static string UOD_ChangeNameQuestion { get { return "Keep both, uploading under a new name instead of {0}?"; } }
        /// <summary>
        /// {0} is a path: DownloadOverwriteDecisionProvider fills in the local path and
        /// UploadOverwriteDecisionProvider the remote one.
        /// </summary>
        public static string UOD_OverwriteQuestion { get { return "{0} already exists. Overwrite it?"; } }
        /// <summary>Fallback when the service gives no auto-login address; the hash is appended (placeholder domain)</summary>
        public static string URL_AutoLogin { get { return "https://ibard.example/autologin?hash="; } }
        /// <summary>Fallback when the service gives no address (placeholder domain)</summary>
        public static string URL_DBScheduleNotEfficient { get { return "https://ibard.example/help/database-backup#schedule"; } }
        /// <summary>
        /// Last text in the table; like most of the texts here, it has no placeholder.
        /// </summary>
        public static string VD_WriteOperationDenied { get { return "Virtual folders cannot be written to."; } }
    }
}
