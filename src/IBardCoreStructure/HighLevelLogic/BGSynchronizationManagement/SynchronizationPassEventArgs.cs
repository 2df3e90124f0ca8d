using IBardCommon.Paths;
using System;

namespace IBardCoreStructure.HighLevelLogic.BGSynchronizationManagement
{
    public class SynchronizationPassEventArgs : EventArgs
    {
        public SynchronizationPassEventArgs(IBardLocalPath rootPath, int uploaded, int downloaded, int removedRemotely, int failed)
        {
            RootPath = rootPath;
            Uploaded = uploaded;
            Downloaded = downloaded;
            RemovedRemotely = removedRemotely;
            Failed = failed;
        }

        public IBardLocalPath RootPath { get; private set; }
        public int Uploaded { get; private set; }
        public int Downloaded { get; private set; }
        public int RemovedRemotely { get; private set; }
        public int Failed { get; private set; }
    }
}
