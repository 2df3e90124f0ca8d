/*
 * Collects folder paths and, once every registered transfer task has reported completion, deletes
 * those folders that are empty. Tasks and folders are guarded by separate locks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using IBardCoreStructure.FunctionalSubsystems.TransferTasksManagement;
using Utils;

namespace ZaldaVia
{
	class EmptyFoldersRemover
	{
		private readonly ILoggedUserContext _loggedUserContext;

		private readonly Object _dependenciesLock = new Object();
		private readonly object _foldersLock = new Object();
		private readonly IList<ITransferTask> _taskDependencies = new List<ITransferTask>();
		private readonly List<string> _foldersToRemove = new List<string>(); 

		public EmptyFoldersRemover(ILoggedUserContext loggedUserContext)
		{
			_loggedUserContext = loggedUserContext;
		}

		internal void AddTaskDependency(ITransferTask task)
		{
			lock (_dependenciesLock)
			{
				_taskDependencies.Add(task);
			}
		}

		internal void TaskDependenceCompleted(ITransferTask task)
		{
			lock (_dependenciesLock)
			{
				// Folders are removed only when the task was actually registered and the list has
				// just become empty. An unknown task does not trigger removal. RemoveFolders runs
				// while the dependencies lock is still held.
				if (_taskDependencies.Remove(task) && _taskDependencies.Count == 0)
				{
					RemoveFolders();
				}
			}
		}

		private void RemoveFolders()
		{
			List<string> folderList;

			lock (_foldersLock)
			{
				// Working on a copy means the folder lock is not held during disk access. The
				// stored list is never cleared, so a later round checks the same folders again.
				folderList = new List<string>(_foldersToRemove);
			}

			// Longest paths come first, so a child such as C:\a\b is deleted before its parent
			// C:\a, which may then be empty.
			folderList.Sort(StringLengthReverseSort);
			foreach (var folder in folderList)
			{
				try
				{
					// The delete is not recursive and is attempted only on a folder with no
					// entries. Any failure is logged, and the loop moves on to the next folder.
					if (Directory.GetFileSystemEntries(folder).Length == 0)
					{
						Directory.Delete(folder, false);
					}
				}
				catch (Exception x) { Logger.WriteException(_loggedUserContext, x);}
			}
		}


		private static int StringLengthReverseSort(string x, string y)
		{
			return y.Length - x.Length;
		}

		internal void AddFolderToRemove(string path)
		{
			lock(_foldersLock)
			{
				_foldersToRemove.Add(path);
			}
		}
	}
}
