/*
 * Declares an interface with no members, so it constrains nothing.
 */
using System;

namespace IBardCoreStructure.RemoteCommunication
{
    public interface IPartnerProfile
    {
    }
}
