/*
 * Declares UrlParameters, a class with no members of its own.
 */
using System;

namespace IBardCoreStructure.RemoteCommunication
{
    public class UrlParameters
    {
    }
}
