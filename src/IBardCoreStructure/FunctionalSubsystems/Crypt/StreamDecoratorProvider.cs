using System;

namespace IBardCoreStructure.FunctionalSubsystems.Crypt
{
    public abstract class StreamDecoratorProvider
    {
    }
}
