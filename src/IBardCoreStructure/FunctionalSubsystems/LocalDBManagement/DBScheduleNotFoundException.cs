using System;

namespace IBardCoreStructure.FunctionalSubsystems.LocalDBManagement
{
    public class DBScheduleNotFoundException : Exception
    {
    }
}
