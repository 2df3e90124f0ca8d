/*
 * Encrypts and decrypts element content as streams. Encrypt draws a fresh random IV, wraps the
 * plain stream in a reading CryptoStream, and puts the IV in front of its output through
 * PrefixedStream, so the caller reads the IV and then the ciphertext. Decrypt reads those 16 bytes
 * back off the stored stream and hands the rest to a decrypting CryptoStream. Both fetch the key
 * on every call and throw EncryptionKeyNotFound when there is none. Bytes are transformed only as
 * the returned stream is read.
 */
using IBardCoreStructure.FunctionalSubsystems.Crypt;
using IBardCoreStructure.RemoteCommunication.Exceptions.CryptoExceptions;
using System;
using System.IO;
using System.Security.Cryptography;

namespace MiddleLayerSubsystems.Crypt
{
    /// <summary>
    /// The decorator of encrypted elements: AES-256-CBC with the key of the crypting properties.
    /// The stored bytes are a random 16-byte IV followed by the PKCS7-padded ciphertext.
    /// </summary>
    public class AESRsyncCryptoDecoratorProvider : StreamDecoratorProvider
    {
        /// <summary>
        /// This is the AES block size. Encrypt emits exactly this many IV bytes, and Decrypt
        /// consumes exactly this many before the ciphertext starts.
        /// </summary>
        private const int IVSize = 16;

        private readonly string keyNotFoundMessage;
        /// <summary>
        /// May be null, and GetKey treats that the same as properties without a key.
        /// </summary>
        private readonly CryptingProperties cryptingProperties;

        public AESRsyncCryptoDecoratorProvider(string keyNotFoundMessage, CryptingProperties cryptingProperties)
        {
            this.keyNotFoundMessage = keyNotFoundMessage;
            this.cryptingProperties = cryptingProperties;
        }

        public override Stream Encrypt(Stream plainContent)
        {
            // The key is fetched first, so a missing key throws before any stream is wrapped or
            // any random bytes are drawn.
            byte[] key = GetKey();
            byte[] iv = new byte[IVSize];
            // A new IV on every call, so encrypting the same content twice gives different stored
            // bytes.
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(iv);
            }
            ICryptoTransform encryptor = CreateAes().CreateEncryptor(key, iv);
            // Nothing is read here; the plain content is pulled and encrypted only as the caller
            // reads the returned stream.
            return new PrefixedStream(iv, new CryptoStream(plainContent, encryptor, CryptoStreamMode.Read));
        }

        public override Stream Decrypt(Stream storedContent)
        {
            byte[] key = GetKey();
            byte[] iv = new byte[IVSize];
            int read = 0;
            // The loop is needed because Read may return fewer bytes than asked. For example, a
            // stream yielding 10 and then 6 bytes fills the IV in two passes.
            while (read < IVSize)
            {
                int n = storedContent.Read(iv, read, IVSize - read);
                // A return of 0 means the stream ended before 16 bytes, for example an empty or
                // 5-byte stored content.
                if (n == 0)
                {
                    throw new CryptographicException("The stored content is too short to be encrypted content.");
                }
                read += n;
            }
            ICryptoTransform decryptor = CreateAes().CreateDecryptor(key, iv);
            // The stream now stands just past the IV, so the decryptor sees only ciphertext, and
            // the PKCS7 padding is checked when the last block is read.
            return new CryptoStream(storedContent, decryptor, CryptoStreamMode.Read);
        }

        private byte[] GetKey()
        {
            byte[] key = cryptingProperties == null ? null : cryptingProperties.GetKey();
            if (key == null)
            {
                throw new EncryptionKeyNotFound(keyNotFoundMessage);
            }
            return key;
        }

        private static Aes CreateAes()
        {
            Aes aes = Aes.Create();
            // CryptingProperties.KeySize is in bytes, so 32 bytes gives 256 bits.
            aes.KeySize = CryptingProperties.KeySize * 8;
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            return aes;
        }

        /// <summary>
        /// A read-only stream giving a prefix and then the bytes of an inner stream.
        /// </summary>
        private sealed class PrefixedStream : Stream
        {
            private readonly byte[] prefix;
            private readonly Stream inner;
            /// <summary>
            /// prefixPosition counts prefix bytes already handed out, and position counts all bytes
            /// handed out, which is the value reported by Position.
            /// </summary>
            private int prefixPosition;
            private long position;

            public PrefixedStream(byte[] prefix, Stream inner)
            {
                this.prefix = prefix;
                this.inner = inner;
            }

            public override bool CanRead
            {
                get { return true; }
            }

            public override bool CanSeek
            {
                get { return false; }
            }

            public override bool CanWrite
            {
                get { return false; }
            }

            public override long Length
            {
                get { throw new NotSupportedException(); }
            }

            public override long Position
            {
                get { return position; }
                set { throw new NotSupportedException(); }
            }

            public override int Read(byte[] buffer, int offset, int count)
            {
                int n;
                // One call never mixes prefix and inner bytes. With count 4096 and a 16-byte
                // prefix, the first Read returns 16 and later ones read the inner stream.
                if (prefixPosition < prefix.Length)
                {
                    n = Math.Min(count, prefix.Length - prefixPosition);
                    Array.Copy(prefix, prefixPosition, buffer, offset, n);
                    prefixPosition += n;
                }
                else
                {
                    // A return of 0 from the inner stream ends the whole stream.
                    n = inner.Read(buffer, offset, count);
                }
                position += n;
                return n;
            }

            public override void Flush()
            {
            }

            public override long Seek(long offset, SeekOrigin origin)
            {
                throw new NotSupportedException();
            }

            public override void SetLength(long value)
            {
                throw new NotSupportedException();
            }

            public override void Write(byte[] buffer, int offset, int count)
            {
                throw new NotSupportedException();
            }

            protected override void Dispose(bool disposing)
            {
                if (disposing)
                {
                    // Disposing also closes the wrapped CryptoStream, and through it the plain
                    // content.
                    inner.Dispose();
                }
                base.Dispose(disposing);
            }
        }
    }
}
