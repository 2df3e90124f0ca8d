/*
 * Exception that must be built with a message; there is no parameterless constructor.
 */
using System;

namespace IBardCoreStructure.RemoteCommunication.Exceptions.CryptoExceptions
{
    public class EncryptionKeyNotFound : Exception
    {
        public EncryptionKeyNotFound(string message)
            : base(message)
        {
        }
    }
}
