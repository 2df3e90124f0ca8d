using IBardCoreStructure.FunctionalSubsystems.Crypt;
using System;
using System.IO;

namespace MiddleLayerSubsystems.Crypt
{
    /// <summary>
    /// The decorator of elements stored without encryption: the bytes pass unchanged.
    /// </summary>
    public class IdentityStreamDecoratorProvider : StreamDecoratorProvider
    {
        public override Stream Encrypt(Stream plainContent)
        {
            return plainContent;
        }

        public override Stream Decrypt(Stream storedContent)
        {
            return storedContent;
        }
    }
}
