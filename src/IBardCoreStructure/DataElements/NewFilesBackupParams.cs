/*
 * Holds the options for a new files backup: encryption type, package compression, forced VSS,
 * optional schedule and filter ids, and whether to synchronize at once.
 */
using IBardCoreStructure.FunctionalSubsystems.Crypt;
using System;

namespace IBardCoreStructure.DataElements
{
    public class NewFilesBackupParams
    {
        /// <summary>
        /// Every property here stays settable after construction; the subclass's own credential
        /// properties do not.
        /// </summary>
        public NewFilesBackupParams(EncryptionType encryptionType, bool compressPackages, bool forceVSS, long? scheduleId, long? filterId, bool synchronizeNow) { EncryptionType = encryptionType; CompressPackages = compressPackages; ForceVSS = forceVSS; ScheduleId = scheduleId; FilterId = filterId; SynchronizeNow = synchronizeNow; }
        public EncryptionType EncryptionType { get; set; }
        public bool CompressPackages { get; set; }
        public bool ForceVSS { get; set; }
        /// <summary>
        /// The ids are nullable, and the constructor accepts null for either.
        /// </summary>
        public long? ScheduleId { get; set; }
        public long? FilterId { get; set; }
        public bool SynchronizeNow { get; set; }
    }
}
