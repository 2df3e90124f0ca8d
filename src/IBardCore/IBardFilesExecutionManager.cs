using IBardCommon.Paths.LocalPaths;
using System;
using System.IO;

namespace IBardCore
{
    /// <summary>
    /// Gives the local paths that files executed locally are downloaded to: each in a folder of its own under the
    /// profile's execution folder, so that files of the same name never meet.
    /// </summary>
    public class IBardFilesExecutionManager
    {
        public const string ExecutionFolderName = "Execution";

        public IBardFilesExecutionManager(string profileDirectory)
        {
            ExecutionDirectory = Path.Combine(profileDirectory, ExecutionFolderName);
        }

        public string ExecutionDirectory { get; private set; }

        public MountedLocalPath PrepareExecutionDownload(string internalName)
        {
            // Only a bare file name is accepted. A path separator or other invalid character could
            // place the file outside the folder made for it.
            if (string.IsNullOrEmpty(internalName) || internalName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            {
                throw new ArgumentException("Not a file name: " + internalName, "internalName");
            }
            // Each download gets a fresh folder named by a GUID ("N": 32 hex digits, no dashes),
            // so two downloads of the same name never meet.
            string folder = Path.Combine(ExecutionDirectory, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return MountedLocalPath.Wrap(Path.Combine(folder, internalName));
        }
    }
}
