/*
 * Login-and-password credentials, set once in the constructor; private setters keep them read-only
 * to callers.
 */
using System;

namespace IBardCoreStructure.FunctionalSubsystems.CredentialsStore
{
    public class OrdinaryCredentials : Credentials
    {
        public OrdinaryCredentials(string login, string password)
        {
            Login = login;
            Password = password;
        }

        public string Login { get; private set; }
        public string Password { get; private set; }
    }
}
