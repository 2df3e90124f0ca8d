/*
 * Lets an info be unregistered; the manager's handle then deletes its file.
 */
using System;

namespace IBardCoreStructure.CrashRecovery
{
    public interface ICrashRecoveryInfoHandle
    {
        void Remove();
    }
}
