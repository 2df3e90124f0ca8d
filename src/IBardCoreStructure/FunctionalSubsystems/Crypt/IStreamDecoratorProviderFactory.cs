/*
 * Maps an EncryptionType to the StreamDecoratorProvider that encrypts and decrypts content
 * streams.
 */
using System;

namespace IBardCoreStructure.FunctionalSubsystems.Crypt
{
    public interface IStreamDecoratorProviderFactory
    {
        StreamDecoratorProvider GetProvider(EncryptionType type);
    }
}
