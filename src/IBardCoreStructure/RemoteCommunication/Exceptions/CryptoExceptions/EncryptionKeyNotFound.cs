using System;

namespace IBardCoreStructure.RemoteCommunication.Exceptions.CryptoExceptions
{
    public class EncryptionKeyNotFound : Exception
    {
    }
}
