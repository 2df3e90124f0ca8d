/*
 * Abstract base for what ICredentialsStore saves; OrdinaryCredentials adds a login and password.
 */
using System;

namespace IBardCoreStructure.FunctionalSubsystems.CredentialsStore
{
    public abstract class Credentials
    {
    }
}
