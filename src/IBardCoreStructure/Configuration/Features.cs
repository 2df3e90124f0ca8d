using System;

namespace IBardCoreStructure.Configuration
{
    public class Features
    {
        public bool TwowaySyncAvailable { get; set; }
        public bool BackupAvailable { get; set; }
        public bool NetworkLocationAvailable { get; set; }
    }
}
