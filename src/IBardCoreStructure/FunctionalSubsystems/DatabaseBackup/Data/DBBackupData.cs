/*
 * A public class that declares no members of its own.
 */
using System;

namespace IBardCoreStructure.FunctionalSubsystems.DatabaseBackup.Data
{
    public class DBBackupData
    {
    }
}
