using System;

namespace IBardCoreStructure.FunctionalSubsystems.LocalDBManagement
{
    public class DBTriggerNotFoundException : Exception
    {
    }
}
