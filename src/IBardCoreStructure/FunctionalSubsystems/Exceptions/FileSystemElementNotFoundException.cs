using System;

namespace IBardCoreStructure.FunctionalSubsystems.Exceptions
{
    public class FileSystemElementNotFoundException : Exception
    {
    }
}
