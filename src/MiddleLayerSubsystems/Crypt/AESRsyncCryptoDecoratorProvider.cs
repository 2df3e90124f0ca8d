using IBardCoreStructure.FunctionalSubsystems.Crypt;
using System;

namespace MiddleLayerSubsystems.Crypt
{
    public class AESRsyncCryptoDecoratorProvider : StreamDecoratorProvider
    {
        public AESRsyncCryptoDecoratorProvider(string keyNotFoundMessage, CryptingProperties cryptingProperties) { }
    }
}
