/*
 * Declares the LogCollection class, which has no members of its own.
 */
using System;

namespace IBardCoreStructure.FunctionalSubsystems.Reporting
{
    public class LogCollection
    {
    }
}
