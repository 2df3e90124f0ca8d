/*
 * Declares the UserProfileLinkTag enum, which names no members.
 */
using System;

namespace IBardCoreStructure.RemoteCommunication
{
    public enum UserProfileLinkTag
    {
    }
}
