using System;

namespace IBardCoreStructure.FunctionalSubsystems.CachedFileSystem
{
    public enum SpecialFileType
    {
        SyncRoot,
        TwoWaySync,
        DatabaseBackups,
        /// <summary>An ordinary folder: none of the special kinds.</summary>
        None,
    }
}
