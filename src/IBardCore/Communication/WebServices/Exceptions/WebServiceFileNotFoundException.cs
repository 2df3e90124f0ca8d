/*
 * Adds nothing to Exception; only the default constructor is available.
 */
using System;

namespace IBardCore.Communication.WebServices.Exceptions
{
    public class WebServiceFileNotFoundException : Exception
    {
    }
}
