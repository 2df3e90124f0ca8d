/*
 * Keeps task credentials as a list of records that the constructor loads once from
 * Credentials.dat; the whole file is rewritten after each change. Records are keyed by an int id.
 * Passwords are stored as ProtectedData blobs for the current user and turned back into text only
 * when TryFindCredentials builds an OrdinaryCredentials. After construction, every read and write
 * of the list happens under one lock, which also keeps file writes from overlapping.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Cryptography;
using System.Text;

namespace IBardCoreStructure.FunctionalSubsystems.CredentialsStore
{
    /// <summary>
    /// Credentials of tasks (network locations, database servers) kept by id in one file in the profile directory;
    /// passwords are kept protected for the current user (ProtectedData).
    /// </summary>
    public class CredentialsStore : ICredentialsStore
    {
        public const string FileName = "Credentials.dat";

        private readonly object sync = new object();
        private readonly string filePath;
        /// <summary>
        /// Ids stay unique, because new ones are one above the maximum and an explicit id first
        /// replaces its old record.
        /// </summary>
        private readonly List<CredentialsRecord> records;

        public CredentialsStore(string profileDirectory)
        {
            // Creating the directory here lets every later Save write beside it; an existing file
            // that cannot be deserialized makes the constructor throw.
            Directory.CreateDirectory(profileDirectory);
            filePath = Path.Combine(profileDirectory, FileName);
            if (File.Exists(filePath))
            {
                using (var stream = File.OpenRead(filePath))
                {
                    records = (List<CredentialsRecord>)new BinaryFormatter().Deserialize(stream);
                }
            }
            else
            {
                records = new List<CredentialsRecord>();
            }
        }

        public int SaveCredential(Credentials credentials)
        {
            lock (sync)
            {
                // The next id is one above the largest, so a freed highest id comes back: with ids
                // 1 and 4 the next is 5, and after deleting 4 it is 2.
                int id = records.Count == 0 ? 1 : records.Max(r => r.Id) + 1;
                records.Add(ToRecord(credentials, id));
                Save();
                return id;
            }
        }

        public void SaveCredential(Credentials credentials, int credentialsId)
        {
            lock (sync)
            {
                // Replaces the record with this id, or adds one when the id was unknown; either
                // way the record ends up last in the list.
                records.RemoveAll(r => r.Id == credentialsId);
                records.Add(ToRecord(credentials, credentialsId));
                Save();
            }
        }

        public Credentials TryFindCredentials(int credentialsId)
        {
            lock (sync)
            {
                CredentialsRecord record = records.FirstOrDefault(r => r.Id == credentialsId);
                // Records without a protected blob fall back to the plain Password field; a blob
                // unprotects only under the Windows user account that protected it.
                return record == null ? null : new OrdinaryCredentials(record.Login, record.ProtectedPassword == null ? record.Password
                    : Encoding.UTF8.GetString(ProtectedData.Unprotect(record.ProtectedPassword, null, DataProtectionScope.CurrentUser)));
            }
        }

        public void DeleteCredentials(int credentialsId)
        {
            lock (sync)
            {
                // An unknown id changes nothing and writes no file.
                if (records.RemoveAll(r => r.Id == credentialsId) > 0)
                {
                    Save();
                }
            }
        }

        /// <summary>
        /// Only OrdinaryCredentials can be stored, and null or any other kind throws
        /// NotSupportedException; a null password stays null instead of being protected.
        /// </summary>
        private static CredentialsRecord ToRecord(Credentials credentials, int id)
        {
            var ordinary = credentials as OrdinaryCredentials;
            if (ordinary == null)
            {
                throw new NotSupportedException("Unknown credentials kind: " + (credentials == null ? "null" : credentials.GetType().Name));
            }
            return new CredentialsRecord { Id = id, Login = ordinary.Login, ProtectedPassword = ordinary.Password == null ? null
                : ProtectedData.Protect(Encoding.UTF8.GetBytes(ordinary.Password), null, DataProtectionScope.CurrentUser) };
        }

        private void Save()
        {
            // Serializing into a temporary file first leaves the existing file untouched if
            // serialization throws.
            string temp = filePath + ".tmp";
            using (var stream = File.Create(temp))
            {
                new BinaryFormatter().Serialize(stream, records);
            }
            // File.Move throws when the target exists, so the old file is deleted first.
            if (File.Exists(filePath))
            {
                File.Delete(filePath);
            }
            File.Move(temp, filePath);
        }

        [Serializable]
        private sealed class CredentialsRecord
        {
            public int Id;
            public string Login;
            // only in files written before passwords were protected
            public string Password;
            /// <summary>
            /// OptionalField lets files written without this field deserialize with it null, which
            /// TryFindCredentials treats as the plain-text case.
            /// </summary>
            [OptionalField]
            public byte[] ProtectedPassword;
        }
    }
}
