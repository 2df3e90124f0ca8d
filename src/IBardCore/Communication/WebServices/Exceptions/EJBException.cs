/*
 * An exception adding no members, constructed only without arguments.
 */
using System;

namespace IBardCore.Communication.WebServices.Exceptions
{
    public class EJBException : Exception
    {
    }
}
