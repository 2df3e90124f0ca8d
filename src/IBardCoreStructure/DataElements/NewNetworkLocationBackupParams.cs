/*
 * Adds credentials to the files backup options for a network location; they are fixed by the
 * constructor.
 */
using IBardCoreStructure.FunctionalSubsystems.Crypt;

namespace IBardCoreStructure.DataElements
{
    public class NewNetworkLocationBackupParams : NewFilesBackupParams
    {
        /// <summary>
        /// The six base arguments come first, in the base constructor's order, then user name,
        /// password and the credentials flag.
        /// </summary>
        public NewNetworkLocationBackupParams(EncryptionType encryptionType, bool compressPackages, bool forceVSS, long? scheduleId, long? filterId, bool synchronizeNow, string userName, string password, bool useCredentials)
            : base(encryptionType, compressPackages, forceVSS, scheduleId, filterId, synchronizeNow)
        {
            UserName = userName;
            Password = password;
            // UseCredentials is stored separately, and nothing here checks it against UserName or
            // Password.
            UseCredentials = useCredentials;
        }

        public string UserName { get; private set; }
        public string Password { get; private set; }
        public bool UseCredentials { get; private set; }
    }
}
