// Stand-in for SQL Server: an instance is a folder under the SqlServerDirectory setting (the folder's name is the
// server's name) and each of its databases a subfolder; a backup is one file made from the database's files.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SqlServer
{
    /// <summary>
    /// One SQL Server instance. Instances live in SqlServerInstance.Directory. Server and database names compare
    /// ignoring case, as SQL Server's do.
    /// </summary>
    public class SqlServerInstance
    {
        private readonly string folder;

        public SqlServerInstance(string serverName)
        {
            if (string.IsNullOrEmpty(serverName) || serverName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            {
                throw new ArgumentException("Not a server name: \"" + serverName + "\".", "serverName");
            }
            ServerName = serverName;
            folder = Path.Combine(Directory, serverName);
        }

        /// <summary>The instances folder (the agent sets it from its settings).</summary>
        public static string Directory { get; set; }

        public string ServerName { get; private set; }

        /// <summary>Whether the instance runs (its folder exists).</summary>
        public bool Exists
        {
            get { return System.IO.Directory.Exists(folder); }
        }

        public IList<string> GetDatabaseNames()
        {
            CheckExists();
            return System.IO.Directory.GetDirectories(folder).Select(Path.GetFileName)
                .OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>The folder holding the database's files; null when the database does not exist.</summary>
        public string GetDatabasePath(string databaseName)
        {
            CheckExists();
            return GetDatabaseNames().Where(n => string.Equals(n, databaseName, StringComparison.OrdinalIgnoreCase))
                .Select(n => Path.Combine(folder, n)).FirstOrDefault();
        }

        /// <summary>BACKUP DATABASE ... TO DISK: writes a full backup of the database to the file (replacing it).</summary>
        public void BackupDatabase(string databaseName, string backupFilePath)
        {
            string databasePath = GetDatabasePath(databaseName);
            if (databasePath == null)
            {
                throw new SqlServerException(string.Format("Database '{0}' does not exist on server '{1}'.", databaseName, ServerName));
            }
            // This always overwrites the file, unlike BACKUP DATABASE TO DISK, which by default
            // (NOINIT) appends a new backup set to an existing file.
            SqlServerBackupFile.Write(ServerName, Path.GetFileName(databasePath), databasePath, backupFilePath);
        }

        private void CheckExists()
        {
            if (!Exists)
            {
                throw new SqlServerException(string.Format("Cannot connect to server '{0}'.", ServerName));
            }
        }
    }
}
