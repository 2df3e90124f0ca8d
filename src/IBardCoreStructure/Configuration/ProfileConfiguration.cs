/*
 * Two per-profile settings, both freely settable with no checks.
 */
using System;

namespace IBardCoreStructure.Configuration
{
    public class ProfileConfiguration
    {
        public bool CheckDBScheduleFrequency { get; set; }
        public string OverrideProfileSyncPath { get; set; }
    }
}
