/*
 * Builds and lists directory trees of random test data. GenerateHierarchy works out how many
 * subdirectories each level gets from a HierarchyDynamic. It then walks a breadth-first queue of
 * HierarchyNode values: it fills each directory with random-content files, then creates and queues
 * that directory's children. GenerateUniquePath supplies every generated name and uses the same
 * static random generator as the file writer. GetHierarchy also walks an existing tree
 * breadth-first and returns the directory and/or file paths it reaches, skipping directories it
 * cannot read.
 */
using System.IO;
using System.Collections.Generic;
using System;

namespace ZaldaVia.HotTests
{
    public static class FileHierarchy
    {
        /// <summary>
        /// Pairs a directory path with its depth; top-level generated directories are level 1.
        /// </summary>
        private struct HierarchyNode
        {
            private string path;
            private int level;

            public string GetPath()
            {
                return path;
            }

            public void SetPath(string path)
            {
                this.path = path;
            }

            public int GetLevel()
            {
                return level;
            }

            public void SetLevel(int level)
            {
                this.level = level;
            }
        }

        /// <summary>
        /// Shared by name generation and file-content writing, and seeded from the current tick
        /// count truncated to int.
        /// </summary>
        private static Random _randomGenerator = new Random((int)DateTime.Now.Ticks);

        /// <summary>
        /// Draws 5 random bytes and renders them as hex without the dashes BitConverter inserts,
        /// for example bytes 1A,2B,3C,4D,5E give the 10-character name "1A2B3C4D5E". It retries
        /// until neither a file nor a directory of that name exists in parentDirectory. The name is
        /// only checked, not reserved.
        /// </summary>
        public static string GenerateUniquePath(string parentDirectory)
        {
            string name = null;
            string filePath = null;
            while (true)
            {
                byte[] buffer = new byte[5];
                _randomGenerator.NextBytes(buffer);
                name = BitConverter.ToString(buffer).Replace(@"-",string.Empty);

                filePath = Path.Combine(parentDirectory, name);
                if (!File.Exists(filePath) && !Directory.Exists(filePath))
                {
                    break;
                }
            }
            return Path.Combine(parentDirectory, name.Replace(@"-",string.Empty));
        }

        /// <summary>
        /// Order is breadth-first: the start directory first, then each level's directories in the
        /// order found. With both flags false it still walks the whole tree but returns an empty
        /// list.
        /// </summary>
        public static IList<string> GetHierarchy(string directory, bool includeFiles, bool includeDirectories)
        {
            List<string> returnValue = new List<string>();
            Queue<string> openDirectories = new Queue<string>();

            openDirectories.Enqueue(directory);

            while (openDirectories.Count != 0)
            {
                string seenDir = openDirectories.Dequeue();
                // A directory that denies access or fails with an I/O error is skipped with its
                // whole subtree, and the walk continues with the rest of the queue. If
                // includeDirectories is set the directory is still in the result, because it is
                // added before the listing.
                try
                {
                    if (includeDirectories)
                    {
                        returnValue.Add(seenDir);
                    }
                    string[] files = Directory.GetFiles(seenDir);
                    if (includeFiles)
                    {
                        foreach (string file in files)
                        {
                            returnValue.Add(Path.Combine(seenDir, file));
                        }
                    }

                    string[] directories = Directory.GetDirectories(seenDir);
                    foreach (string subDir in directories)
                    {
                        openDirectories.Enqueue(Path.Combine(seenDir, subDir));
                    }
                }
                catch (UnauthorizedAccessException)
                {
                    //allows to crawl the entire tree anyway - access denied - simply continue
                }
                catch (IOException)
                {
                }
            }

            return returnValue;
        }
        /// <summary>
        /// Throws IOException when directory is missing. A negative numberOfLevels leaves
        /// levelSizes too short for the write to index 0.
        /// </summary>
        public static void GenerateHierarchy(string directory, int numberOfLevels, HierarchyDynamic dynamic)
        {
            if (!Directory.Exists(directory))
            {
                throw new IOException("Directory doesn't exist");
            }

            Queue<HierarchyNode> directoriesToFulfill = new Queue<HierarchyNode>();
            // levelSizes[i] is the number of subdirectories each level-i directory receives; one
            // extra zeroed slot is allocated and the last slot is never filled.
            List<int> levelSizes = new List<int>(numberOfLevels + 1);
            levelSizes.AddRange(new int[numberOfLevels + 1]);

            levelSizes[0] = dynamic.InitialDirectoryNumber;
            // Example: InitialDirectoryNumber 2, numberOfLevels 3 and a dynamic that doubles give
            // levelSizes 2, 4, 8, 0. Each level-1 directory gets 4 children at level 2, and level
            // 2 gets none because 2 is not below numberOfLevels - 1.
            for (int i = 1; i < numberOfLevels; ++i)
            {
                levelSizes[i] = dynamic.GetLevelSize(i, levelSizes[i - 1]);
            }

            // Top-level directories are created on disk immediately and queued at level 1.
            for (int i = 0; i < dynamic.InitialDirectoryNumber; ++i)
            {
                HierarchyNode elem = new HierarchyNode();

                elem.SetLevel(1);
                elem.SetPath(GenerateUniquePath(directory));

                directoriesToFulfill.Enqueue(elem);

                Directory.CreateDirectory(elem.GetPath());
            }

            while (directoriesToFulfill.Count != 0)
            {
                HierarchyNode current = directoriesToFulfill.Dequeue();
                // Every directory gets the same FileNumberOnLevels files; only their sizes vary,
                // through GetFileSize(level, file index).
                for (int i = 0; i < dynamic.FileNumberOnLevels; ++i)
                {
                    using (FileStream currentFileStream = File.Create(GenerateUniquePath(current.GetPath())))
                    {
                        int currentFileSize = dynamic.GetFileSize(current.GetLevel(), i);
                        int writtenSize = 0;
                        byte[] buffer = new byte[1024];

                        // Writes in chunks of at most 1024 bytes, so a size of 2500 gives 1024,
                        // 1024 and 452. A size of 0 or less leaves an empty file.
                        while (writtenSize < currentFileSize)
                        {
                            int actualBufferSize = Math.Min(currentFileSize - writtenSize, buffer.Length);

                            for (int j = 0; j < actualBufferSize; ++j)
                            {
                                // Casting to byte keeps the low 8 bits of each random int.
                                buffer[j] = (byte)_randomGenerator.Next();
                            }

                            currentFileStream.Write(buffer, 0, actualBufferSize);
                            writtenSize += actualBufferSize;
                        }
                    }
                }

                // Directories at level numberOfLevels - 1 or deeper are leaves. The child count
                // comes from the slot for the parent's own level, so level-1 directories use
                // levelSizes[1].
                if (current.GetLevel() < numberOfLevels - 1)
                {
                    int subFolderCount = levelSizes[current.GetLevel()];
                    for (int i = 0; i < subFolderCount; ++i)
                    {
                        HierarchyNode toAdd = new HierarchyNode();
                        toAdd.SetLevel(current.GetLevel() + 1);
                        toAdd.SetPath(GenerateUniquePath(current.GetPath()));
                        Directory.CreateDirectory(toAdd.GetPath());
                        // Each child directory is created before it is queued, so it already
                        // exists when it is dequeued and its files are written.
                        directoriesToFulfill.Enqueue(toAdd);
                    }
                }
            }
        }
    }
}
