/*
 * Holds three feature flags fixed at construction and read through getters.
 */
using System;

namespace IBardCoreStructure.Configuration
{
    public class Features
    {
        /// <summary>
        /// The parameter order (backup, two-way sync, network location) differs from the property
        /// order, so match arguments by name.
        /// </summary>
        public Features(bool backupAvailable, bool twowaySyncAvailable, bool networkLocationAvailable)
        {
            BackupAvailable = backupAvailable;
            TwowaySyncAvailable = twowaySyncAvailable;
            NetworkLocationAvailable = networkLocationAvailable;
        }

        public bool TwowaySyncAvailable { get; private set; }
        public bool BackupAvailable { get; private set; }
        public bool NetworkLocationAvailable { get; private set; }
    }
}
