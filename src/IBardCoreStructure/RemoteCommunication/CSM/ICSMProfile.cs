/*
 * Empty profile interface that declares no members.
 */
using System;

namespace IBardCoreStructure.RemoteCommunication.CSM
{
    public interface ICSMProfile
    {
    }
}
