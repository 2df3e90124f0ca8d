using IBardCommon.Paths;
using IBardCoreStructure.FunctionalSubsystems.CredentialsStore;
using IBardCoreStructure.FunctionalSubsystems.WorkingCopies;
using System;

namespace IBardCoreStructure.FunctionalSubsystems
{
    /// <summary>
    /// Opens connections to local sources. A network location is a path reached with credentials;
    /// here the path is read directly, as the operating system already gives access to it.
    /// </summary>
    public class SourceAccessManager : ISourceAccessManager
    {
        public ISourceConnection CreateConnection(IBardLocalPath localPath)
        {
            if (localPath == null)
            {
                throw new ArgumentNullException("localPath");
            }
            return new LocalSourceConnection();
        }

        public ISourceConnection CreateConnection(IBardLocalPath localPath, Credentials credentials)
        {
            return CreateConnection(localPath);
        }
    }
}
