using IBardCoreStructure.FunctionalSubsystems.Crypt;
using System;

namespace IBardCoreStructure.RemoteCommunication
{
    public class RemoteFileDescription
    {
        public RemoteFileDescription(EncryptionType encryption, bool compressPackages, bool flag) { }
    }
}
