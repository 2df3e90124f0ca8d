using IBardCommon.Paths;
using IBardCoreStructure.FunctionalSubsystems.WorkingCopies;
using System;

namespace IBardCoreStructure.FunctionalSubsystems.LocalDBManagement
{
    /// <summary>
    /// The filter every new task gets: it lets through every existing file or folder except the
    /// profile directory itself (the agent's own state, among it the synchronization database).
    /// </summary>
    public class DefaultFilter : IFilter
    {
        public const long DefaultId = 1;

        private readonly IBardLocalPath profileDirectory;

        public DefaultFilter(IBardLocalPath profileDirectory)
        {
            this.profileDirectory = profileDirectory;
        }

        public long Id
        {
            get { return DefaultId; }
        }

        public bool Allow(IBardLocalPath localPath, IFSInfo info)
        {
            if (localPath == null || info == null || info.Status == LocalElementStatus.NotExists)
            {
                return false;
            }
            return localPath != profileDirectory;
        }
    }
}
