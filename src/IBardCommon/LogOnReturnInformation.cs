/*
 * Carries the outcome of a log-on: the login, the admin, partner and corporate flags, feature
 * availability and the number of database backups allowed. Every value is set once by the
 * constructor, and the private setters keep it read-only outside the class.
 */
using System;

namespace IBardCommon
{
    public class LogOnReturnInformation
    {
        public LogOnReturnInformation(string login, bool isAdmin, bool isPartner, bool isCorporate, bool versioningAvailable, bool encryptionAvailable, int databaseBackupsAllowed)
        {
            Login = login;
            IsAdmin = isAdmin;
            IsPartner = isPartner;
            IsCorporate = isCorporate;
            VersioningAvailable = versioningAvailable;
            EncryptionAvailable = encryptionAvailable;
            DatabaseBackupsAllowed = databaseBackupsAllowed;
        }

        public string Login { get; private set; }
        public bool IsAdmin { get; private set; }
        public bool VersioningAvailable { get; private set; }
        public bool IsPartner { get; private set; }
        public bool IsCorporate { get; private set; }
        public bool EncryptionAvailable { get; private set; }
        public int DatabaseBackupsAllowed { get; private set; }
    }
}
