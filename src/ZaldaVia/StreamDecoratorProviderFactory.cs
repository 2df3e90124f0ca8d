/*
 * Picks the stream decorator for an encryption type: the identity decorator for
 * EncryptionType.None, otherwise an AES-based one built from the stored crypting properties,
 * provided encryption is available.
 */
using System;
using IBardCoreStructure.FunctionalSubsystems.Crypt;
using MiddleLayerSubsystems;
using MiddleLayerSubsystems.Crypt;
using Language;

namespace ZaldaVia
{
    public class StreamDecoratorProviderFactory : IStreamDecoratorProviderFactory
    {
        private readonly CryptingProperties cryptingProperties;
        private readonly Boolean EncryptionAvailable;
        #region IStreamDecoratorProviderFactory members

        public StreamDecoratorProviderFactory(CryptingProperties cryptingProperties, bool EncryptionAvailable) 
        {
            this.EncryptionAvailable = EncryptionAvailable;
            // The availability flag is stored before the null check; null properties always throw
            // ArgumentNullException.
            if (cryptingProperties == null)
            {
                throw new ArgumentNullException(Resource.CRE_EncryptionPropertiesIsNull);
            }
            this.cryptingProperties = cryptingProperties;
        }

        public StreamDecoratorProvider GetProvider(EncryptionType type)
        {
            // Example: with EncryptionAvailable false, None still yields the identity decorator,
            // while any other type throws NotSupportedException.
            if (!EncryptionAvailable && type != EncryptionType.None)
            {
                throw new NotSupportedException(Resource.CRE_ProviderTypeNotSupportedMessage);
            }

            if (type != EncryptionType.None)
            {
                return new AESRsyncCryptoDecoratorProvider(Resource.CRE_EncryptionKeyNotFound,
                                                           cryptingProperties);
            }
            
            return new IdentityStreamDecoratorProvider();
        }

        #endregion
    }
}
