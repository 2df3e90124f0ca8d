/*
 * Describes how a remote file is stored: its encryption type and whether its packages are
 * compressed. Both values are set in the constructor and cannot be changed from outside
 * afterwards.
 */
using IBardCoreStructure.FunctionalSubsystems.Crypt;
using System;

namespace IBardCoreStructure.RemoteCommunication
{
    public class RemoteFileDescription
    {
        public RemoteFileDescription(EncryptionType encryption, bool compressPackages, bool flag)
        {
            Encryption = encryption;
            CompressPackages = compressPackages;
        }

        public EncryptionType Encryption { get; private set; }
        public bool CompressPackages { get; private set; }
    }
}
