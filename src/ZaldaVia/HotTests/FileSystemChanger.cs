/*
 * Applies random changes to files on disk for hot tests and keeps a shared list of paths in step
 * with them. Each small helper makes one change: flip the case of one character in a name, delete
 * a file, create a 1 KB sibling file, or append 1 KB. The two factory methods return Action
 * delegates that lock the shared path list and pick entries at random. They apply the helpers, log
 * each step through the supplied LoggerFunction, and update the list so later calls index the
 * changed paths.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using ZaldaVia.HotTests;
using System;
using System.Threading;

namespace ZaldaVia.HotTests
{
    public static class FileSystemChanger
    {
        /// <summary>
        /// Milliseconds the standard delegate waits before each change.
        /// </summary>
        private const int sleepTime = 100;

        public enum ChangingScenario
        {
            Standard,
            NotExisting
        }        

        private static List<Process> openApplicationList = new List<Process>();

        /// <summary>
        /// Flips the case of one randomly chosen character of the file name; a character with no
        /// case becomes 'A'. Example: "a3F" at index 1 becomes "aAF", and at index 2 becomes "a3f".
        /// The name must be non-empty, and because File.Move is used, the path must be a file and
        /// the new name must not already exist.
        /// </summary>
        public static string ChangeNameRandomly(string path, Random randomGenerator)
        {
            string currentFilename = Path.GetFileName(path);
            string currentDirectory = Directory.GetParent(path).FullName;

            int charIndexToChange = randomGenerator.Next(currentFilename.Length);            
            char oldChar = currentFilename[charIndexToChange];
            char newChar;

            if (Char.IsUpper(oldChar))
            {
                newChar = Char.ToLower(oldChar);
            }
            else if (Char.IsLower(oldChar))
            {
                newChar = Char.ToUpper(oldChar);
            }
            else
            {
                newChar = 'A';
            }

            // Rebuilds the name around the changed index: the prefix, the new character, then the
            // rest of the name.
            string newFilename = currentFilename.Substring(0, charIndexToChange) +
                newChar + currentFilename.Substring(charIndexToChange + 1, currentFilename.Length - charIndexToChange - 1);                
            string newpath = Path.Combine(currentDirectory, newFilename);

            File.Move(path, newpath);
            return newpath;
        }

        public static void DeleteFileRandomly(string path)
        {
            File.Delete(path);
        }

        /// <summary>
        /// Only the parent directory of path is used; the new file gets a fresh random name from
        /// FileHierarchy and 1024 zero bytes.
        /// </summary>
        public static string CreateNewFileRandomly(string path)
        {
            string currentDirectory = Directory.GetParent(path).FullName;
            string newFilePath = FileHierarchy.GenerateUniquePath(currentDirectory);

            using (FileStream createdFile = File.Create(newFilePath))
            {
                byte[] buffer = new byte[1024];
                createdFile.Write(buffer, 0, buffer.Length);

                createdFile.Close();
            }
            return newFilePath;
        }

        /// <summary>
        /// FileMode.Append creates the file if it is missing and writes 1024 zero bytes at the end,
        /// which moves its last-write time forward.
        /// </summary>
        public static void ChangeFileRandomly(string path)
        {
            using (FileStream fileHandle = File.Open(path, FileMode.Append))
            {
                byte[] buffer = new byte[1024];
                fileHandle.Write(buffer, 0, buffer.Length);

                fileHandle.Close();
            }
        }
        
        /// <summary>
        /// The delegate holds the lock on hierarchy for its whole run, including the phaseInterval
        /// sleep, so other delegates sharing the list wait until the deletions finish. It appends
        /// to fileAffected randomly drawn entries, sleeps, then deletes those same paths and
        /// removes them from the list. The same index can be drawn twice; that path then gets two
        /// appends and appears twice in filesToDelete. The list must be non-empty while
        /// fileAffected is positive.
        /// </summary>
        public static Action GetNotExistingChangingDelegate(IList<string> hierarchy, LoggerFunction logMessage, int phaseInterval, int fileAffected)
        {
            Action returnedDelegate = delegate()
            {
                Random randomizer = new Random((int)DateTime.Now.Ticks);
                lock (hierarchy)
                {
                    List<string> filesToDelete = new List<string>();
                    for (int i = 0; i < fileAffected; ++i)
                    {
                        int fileNumber = randomizer.Next(hierarchy.Count);
                        string filePath = hierarchy[fileNumber];

                        ChangeFileRandomly(filePath);
                        filesToDelete.Add(filePath);

                        logMessage(string.Format("Zmieniony plik: {0}, data modyfikacji: {1}", filePath, File.GetLastWriteTime(filePath)));
                    }

                    logMessage(string.Format("Zasypianie przed usunięciem plików"));

                    Thread.Sleep(phaseInterval);

                    for (int i = 0; i < fileAffected; ++i)
                    {
                        string fileToDelete = filesToDelete[i];
                        DeleteFileRandomly(fileToDelete);
                        // Removes by value rather than by index, because earlier removals shift
                        // the indices.
                        hierarchy.Remove(fileToDelete);

                        logMessage(string.Format("Usunięty plik: {0}", fileToDelete));
                    }
                }
            };

            return returnedDelegate;
        }

        /// <summary>
        /// Each call waits sleepTime, then, under the hierarchy lock, picks one random entry and an
        /// event number from dynamic and applies that event. An event number outside 0–4 changes
        /// nothing, but counter.NotifyChange still runs, after the lock is released.
        /// </summary>
        public static Action GetStandardChangingDelegate(IList<string> hierarchy, ChangeDynamic dynamic, ChangeSpeedCounter counter, string applicationPath, LoggerFunction logMessage)
        {
            Action returnedDelegate = delegate()
            {
                Thread.Sleep(sleepTime);

                Random randomizer = new Random((int)DateTime.Now.Ticks);
                lock (hierarchy)
                {
                    int fileNumber = randomizer.Next(hierarchy.Count);
                    string path = hierarchy[fileNumber];
                    int eventNumber = dynamic.GenerateEvent();

                    switch (eventNumber)
                    {
                        case 0:
                            {
                                FileSystemChanger.ChangeFileRandomly(path);

                                logMessage(string.Format("Zmieniony plik: {0}, data modyfikacji: {1}", path, File.GetLastWriteTime(path)));
                                break;
                            }
                        case 1:
                            {
                                FileSystemChanger.DeleteFileRandomly(path);
                                // Removing at the same index drops the deleted path; later entries
                                // shift down by one.
                                hierarchy.RemoveAt(fileNumber);
                                logMessage(string.Format("Usunięty plik/katalog: {0}", path));

                            }

                            break;
                        case 2:
                            {
                                string newPath = FileSystemChanger.CreateNewFileRandomly(path);
                                // The new file is added at the end of the list, so later calls can
                                // pick it.
                                hierarchy.Add(newPath);
                                logMessage(string.Format("Utworzony plik/katalog: {0}", newPath));

                            }
                            break;
                        case 3:
                            {
                                string newPath = FileSystemChanger.ChangeNameRandomly(path, randomizer);
                                logMessage(string.Format("Zmiana nazwy pliku/katalogu: {0} na {1}, data modyfikacji: {2}", 
                                    path, newPath, File.GetLastWriteTime(newPath)));
                                // Replacing the entry in place keeps the index valid and points
                                // the list at the renamed file.
                                hierarchy[fileNumber] = newPath;
                            }
                            break;
                        case 4:
                            {
                                logMessage(string.Format("Restart aplikacji: {0}", applicationPath));

                                // Waits for each taskkill to finish before starting
                                // applicationPath with its own folder as the working directory;
                                // the list and the files are left unchanged.
                                Process.Start("taskkill", "/im ibard.exe /f").WaitForExit();
                                Process.Start("taskkill", "/im iBardChecker.exe /f").WaitForExit();
                                ProcessStartInfo startInfo = new ProcessStartInfo(applicationPath);
                                startInfo.WorkingDirectory = Path.GetDirectoryName(applicationPath);
                                Process.Start(startInfo);
                            }
                            break;
                    }
                }
                counter.NotifyChange();
            };
            return returnedDelegate;
        }
    }
}
