using System;
using System.Security.Cryptography;
using System.Text;

namespace MiddleLayerSubsystems
{
    /// <summary>
    /// The key material of encrypted elements: a 256-bit AES key, or none (encrypted elements then cannot be transferred).
    /// </summary>
    public class CryptingProperties
    {
        public const int KeySize = 32;
        private const int DerivationIterations = 10000;

        private readonly byte[] key;

        /// <summary>
        /// Properties without a key.
        /// </summary>
        public CryptingProperties()
        {
        }

        public CryptingProperties(byte[] key)
        {
            if (key != null && key.Length != KeySize)
            {
                throw new ArgumentException("The key must have " + KeySize + " bytes.", "key");
            }
            this.key = key == null ? null : (byte[])key.Clone();
        }

        /// <summary>
        /// A key derived (PBKDF2) from a secret and a salt, e.g. the account's login and the profile's own secret.
        /// </summary>
        public static CryptingProperties FromSecret(string secret, string salt)
        {
            if (string.IsNullOrEmpty(secret))
            {
                return new CryptingProperties();
            }
            byte[] saltBytes = Encoding.UTF8.GetBytes("IBard:" + (salt ?? string.Empty));
            using (Rfc2898DeriveBytes derive = new Rfc2898DeriveBytes(Encoding.UTF8.GetBytes(secret), saltBytes, DerivationIterations))
            {
                return new CryptingProperties(derive.GetBytes(KeySize));
            }
        }

        /// <summary>
        /// A copy of the key, null when there is none.
        /// </summary>
        public byte[] GetKey()
        {
            return key == null ? null : (byte[])key.Clone();
        }
    }
}
