using IBardCoreStructure.FunctionalSubsystems.Crypt;
using System;

namespace MiddleLayerSubsystems.Crypt
{
    public class IdentityStreamDecoratorProvider : StreamDecoratorProvider
    {
    }
}
