using System;

namespace IBardCoreStructure.FunctionalSubsystems.CredentialsStore
{
    public class OrdinaryCredentials : Credentials
    {
        public OrdinaryCredentials(string login, string password) { }
    }
}
