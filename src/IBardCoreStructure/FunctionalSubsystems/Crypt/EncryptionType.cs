/*
 * Encryption choices; NONE is an alias with the same value as None.
 */
using System;

namespace IBardCoreStructure.FunctionalSubsystems.Crypt
{
    public enum EncryptionType
    {
        None,
        NONE = None,
        UseProfileSettings,
    }
}
