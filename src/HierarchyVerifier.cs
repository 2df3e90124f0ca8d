/*
 * Checks that every file listed under a local root is recorded in the synchronization database
 * with the same modification date that the disk reports. It throws on the first file that is
 * missing or whose date differs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using IBardCommon.Paths;
using IBardCoreStructure.FunctionalSubsystems.LocalDBManagement;
using ZaldaVia.HotTests;

internal sealed class HierarchyVerifier
{
    public static void VerifyHierarchyInDatabase( IBardLocalPath root, ISynchronizationDatabase database )
    {
        IList<string> files = FileHierarchy.GetHierarchy( root.FullPath, true, false );

        foreach( string file in files )
        {
            IBardLocalPath localPath = IBardLocalPath.Wrap( file );

            if( !database.FileExistsInDatabase( localPath ) )
            {
                throw new Exception( string.Format( StringResources.GetString( 1875340573 ), file ) );
            }

            // The two DateTime values must match to the tick, and Kind is not compared, so any
            // difference at all fails the check.
            DateTime diskModificationDate = File.GetLastWriteTime( file );
            DateTime databaseModificationDate = database.GetFileData( localPath ).ModificationDate;
            // The transfer status is read only so that it can be reported in the error message.
            LastTransferStatus transferStatus = database.GetFileData( localPath ).LastTransferStatus;

            if( diskModificationDate != databaseModificationDate )
            {
                throw new Exception( string.Format( StringResources.GetString( 1875340671 ),
                    new object[] { file, diskModificationDate, databaseModificationDate, transferStatus } ) );
            }
        }
    }
}
