using System;

namespace IBardCoreStructure.FunctionalSubsystems.DatabaseBackup
{
    public class DatabaseBackupsNumberExceededException : Exception
    {
    }
}
