/*
 * Keeps Credentials under integer ids: one SaveCredential returns an id, the other writes under a
 * caller's id.
 */
using System;

namespace IBardCoreStructure.FunctionalSubsystems.CredentialsStore
{
    public interface ICredentialsStore
    {
        int SaveCredential(Credentials credentials);
        void SaveCredential(Credentials credentials, int credentialsId);
        Credentials TryFindCredentials(int credentialsId);
        void DeleteCredentials(int credentialsId);
    }
}
