// Stand-in for SQL Server: the format of its backup files. A backup is one file: a header (server, database,
// time) and then each of the database's files (path relative to the database folder, length, bytes).
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace SqlServer
{
    public static class SqlServerBackupFile
    {
        private const string Magic = "IBARD-SQLSERVER-BACKUP-1";

        public static void Write(string serverName, string databaseName, string databasePath, string backupFilePath)
        {
            string[] files = Directory.GetFiles(databasePath, "*", SearchOption.AllDirectories);
            Array.Sort(files, StringComparer.Ordinal);
            using (var writer = new BinaryWriter(File.Create(backupFilePath), Encoding.UTF8))
            {
                // SQL Server itself cannot restore this layout; only Read below understands it, so
                // a real SQL Server backup file fails the magic check there.
                writer.Write(Magic);
                writer.Write(serverName);
                writer.Write(databaseName);
                writer.Write(DateTime.UtcNow.Ticks);
                writer.Write(files.Length);
                foreach (string file in files)
                {
                    byte[] content = File.ReadAllBytes(file);
                    writer.Write(file.Substring(databasePath.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).Replace('\\', '/'));
                    writer.Write(content.Length);
                    writer.Write(content);
                }
            }
        }

        /// <summary>Reads a backup: its database name and its files (relative path to content).</summary>
        public static IDictionary<string, byte[]> Read(Stream backup, out string databaseName)
        {
            using (var reader = new BinaryReader(backup, Encoding.UTF8))
            {
                if (reader.ReadString() != Magic)
                {
                    throw new SqlServerException("Not a database backup file.");
                }
                reader.ReadString();
                databaseName = reader.ReadString();
                reader.ReadInt64();
                int count = reader.ReadInt32();
                var files = new Dictionary<string, byte[]>(StringComparer.Ordinal);
                for (int i = 0; i < count; i++)
                {
                    string name = reader.ReadString();
                    files[name] = reader.ReadBytes(reader.ReadInt32());
                }
                return files;
            }
        }
    }
}
