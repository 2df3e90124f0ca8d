/*
 * User profile with a settable login and a read-only email.
 */
using System;

namespace IBardCoreStructure.RemoteCommunication
{
    public interface IUserProfile
    {
        string Login { get; set; }
        string Email { get; }
    }
}
