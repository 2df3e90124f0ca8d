/*
 * Nests Privileges, an ISharingPrivileges holding a user login with read and write flags. The
 * constructor sets them and public setters allow later changes; the outer class is empty.
 */
using IBardCoreStructure.RemoteCommunication;
using System;

namespace IBardCore.Communication.WebServices.Wrappers
{
    public class IBardFileWrapper
    {
        public class Privileges : ISharingPrivileges
        {
            public Privileges(string userLogin, bool readPrivilege, bool writePrivilege) { UserLogin = userLogin; ReadPrivilege = readPrivilege; WritePrivilege = writePrivilege; }
            public string UserLogin { get; set; }
            public bool ReadPrivilege { get; set; }
            public bool WritePrivilege { get; set; }
        }
    }
}
