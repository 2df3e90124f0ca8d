using System;
using System.Collections.Generic;
using IBardCoreStructure.FunctionalSubsystems.CachedFileSystem;
using IBardCoreStructure.FunctionalSubsystems.TransferTasksManagement;
using IBardCoreStructure.HighLevelLogic;
using IBardCoreStructure.HighLevelLogic.GUI;
using IBardCoreStructure.HighLevelLogic.SynchronizationDatabaseWrapper;
using IBardCommon.Paths;

/// <summary>
/// Класс, который отслеживает незавершенные задачи перемещения и временные папки,
/// созданные для них.
/// </summary>
internal sealed class TransferTaskTracker
{
    private readonly Utils.ILoggedUserContext loggedUserContext;

    /// <summary>
    /// tasksLock guards the tasks, temporaryFoldersLock the folders; cleanup takes the folder lock
    /// inside the task lock, never the reverse.
    /// </summary>
    private readonly object tasksLock = new object();
    private readonly object temporaryFoldersLock = new object();
    private readonly IList<ITransferTask> transferTasks = new List<ITransferTask>();
    private readonly List<string> temporaryFolders = new List<string>();

    public TransferTaskTracker( Utils.ILoggedUserContext loggedUser )
    {
        loggedUserContext = loggedUser;
    }


    /// <summary>
    /// Регистрация задачи перемещения.
    /// </summary>
    /// <param name="transferTask">задача перемещения</param>
    internal void EnqueueTask( ITransferTask transferTask )
    {
        lock( tasksLock )
        {
            transferTasks.Add( transferTask );
        }
    }

    /// <summary>
    /// Удаление задачи перемещения; когда задач больше не остается,
    /// удаляются пустые временные папки.
    /// </summary>
    /// <param name="transferTask">информация о задаче</param>
    internal void RemoveTask( ITransferTask transferTask )
    {
        lock( tasksLock )
        {
            // Cleanup runs only when a known task left and none remain; removing an unknown task
            // deletes nothing.
            if( transferTasks.Remove( transferTask ) )
            {
                if( transferTasks.Count == 0 )
                {
                    this.RemoveCreatedTempFolders();
                }
            }
        }
    }

    private void RemoveCreatedTempFolders()
    {
        List<string> tempFolders;
        lock( temporaryFoldersLock )
        {
            // A copy, so the file system work below runs outside the folder lock.
            tempFolders = new List<string>( this.temporaryFolders );
        }

        // Longest path first, so a nested folder goes before its parent: "C:\t\a\b" (8 chars)
        // before "C:\t\a" (6).
        tempFolders.Sort( delegate( string x, string y ) { return y.Length - x.Length; } );

        foreach( string folderPath in tempFolders )
        {
            // A failure on one folder is logged and the loop goes on with the rest.
            try
            {
                // Only empty folders are deleted; a folder with content stays registered.
                if( System.IO.Directory.GetFileSystemEntries( folderPath ).Length == 0 )
                {
                    System.IO.Directory.Delete( folderPath, false );
                    lock( temporaryFoldersLock )
                    {
                        this.temporaryFolders.Remove( folderPath );
                    }
                }
            }
            catch( Exception e )
            {
                Utils.Logger.WriteException( this.loggedUserContext, e );
            }
        }
    }

    /// <summary>
    /// Регистрация путей к папкам, которая может быть удалена, когда больше ни одна задача
    /// перемещения не зависит от этой папки.
    /// </summary>
    /// <param name="folderPath">путь к папке</param>
    internal void RegisterDirectory( string folderPath )
    {
        lock( temporaryFoldersLock )
        {
            this.temporaryFolders.Add( folderPath );
        }
    }
}
