/*
 * Declares a disposable connection that queries, deletes, moves and lists elements addressed by
 * local paths. LocalSourceConnection implements it by calling System.IO directly.
 */
using IBardCommon.Paths;
using System;

namespace IBardCoreStructure.FunctionalSubsystems.WorkingCopies
{
    public interface ISourceConnection : IDisposable
    {
        IFSInfo GetInfo(IBardLocalPath localPath);
        LocalElementStatus GetStatus(IBardLocalPath localPath);
        bool Exists(IBardLocalPath localPath);
        void Delete(IBardLocalPath localPath);
        void Move(IBardLocalPath from, IBardLocalPath to);
        IFSInfo[] GetFiles(IBardLocalPath directory);
        IFSDirectoryInfo[] GetDirectories(IBardLocalPath directory);
    }
}
