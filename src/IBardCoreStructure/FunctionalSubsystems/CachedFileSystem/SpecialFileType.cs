using System;

namespace IBardCoreStructure.FunctionalSubsystems.CachedFileSystem
{
    public enum SpecialFileType
    {
        SyncRoot,
        TwoWaySync,
        DatabaseBackups,
    }
}
