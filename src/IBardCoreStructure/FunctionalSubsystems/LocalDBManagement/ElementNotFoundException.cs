using System;

namespace IBardCoreStructure.FunctionalSubsystems.LocalDBManagement
{
    public class ElementNotFoundException : Exception
    {
    }
}
