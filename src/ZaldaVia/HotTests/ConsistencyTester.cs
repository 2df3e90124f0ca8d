/*
 * Compares the files under a local path with the synchronization database. It throws on the first
 * file that is missing from the database, or whose local last-write time differs from the
 * modification date recorded there.
 */
using System;
using System.IO;
using IBardCommon.Paths;
using IBardCoreStructure.FunctionalSubsystems.LocalDBManagement;

namespace ZaldaVia.HotTests
{
	class ConsistencyTester
	{
		public static void Check(IBardLocalPath LocalPath,ISynchronizationDatabase database)
		{
			var paths = FileHierarchy.GetHierarchy(LocalPath.FullPath, true, false);
			int filescounted = 0;

			foreach (var path in paths)
			{
				var wrappedPath = IBardLocalPath.Wrap(path);
				try
				{
					// The counter grows for each path but is not used afterwards.
					filescounted++;
					if (!database.FileExistsInDatabase(wrappedPath))
					{
						throw new Exception(String.Format("Missing-in-database {0}", path));
					}
					var writetimesys = File.GetLastWriteTime(path);
					var writetimedb = database.GetFileData(wrappedPath).ModificationDate;
					var transferStatus = database.GetFileData(wrappedPath).LastTransferStatus;
					// This is an exact DateTime comparison; the transfer status appears only in
					// the exception message.
					if (writetimesys != writetimedb	)
					{
						throw new Exception(String.Format("Not-up-to-date {0}, LastWriteTimeLocally = {1}, LastWriteTimeRemotely = {2}, LastTrasferStatus = {3}", path,writetimesys,writetimedb,transferStatus));
					}
				}
				catch (Exception)
				{
					// A bare throw rethrows the exception with its original stack trace.
					throw;
				}
			}

		}
	}
}
