/*
 * Exception whose single constructor forwards its message to Exception unchanged.
 */
using System;

namespace IBardCoreStructure.FunctionalSubsystems.LocalDBManagement
{
    public class ElementNotFoundException : Exception
    {
        public ElementNotFoundException(string message)
            : base(message)
        {
        }
    }
}
