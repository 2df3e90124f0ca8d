/*
 * Hands out an IDatabaseLock for writing, which callers dispose once their changes are done.
 */
using System;

namespace IBardCoreStructure.FunctionalSubsystems.LocalDBManagement
{
    public interface ILockableDatabase
    {
        IDatabaseLock GetDatabaseWriteLock(bool wait);
    }
}
