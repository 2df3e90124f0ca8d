/*
 * Marker for synchronized elements that are folders; it adds no members.
 */
using System;

namespace IBardCoreStructure.FunctionalSubsystems.LocalDBManagement.DataElements
{
    public interface ISynchronizedFolder : ISynchronizedElement
    {
    }
}
