/*
 * Opens a source connection for a local path, with or without credentials; SourceAccessManager
 * implements both overloads.
 */
using IBardCommon.Paths;
using IBardCoreStructure.FunctionalSubsystems.CredentialsStore;
using IBardCoreStructure.FunctionalSubsystems.WorkingCopies;
using System;

namespace IBardCoreStructure.FunctionalSubsystems
{
    public interface ISourceAccessManager
    {
        ISourceConnection CreateConnection(IBardLocalPath localPath);
        ISourceConnection CreateConnection(IBardLocalPath localPath, Credentials credentials);
    }
}
