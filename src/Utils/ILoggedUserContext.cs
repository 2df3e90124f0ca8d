/*
 * Supplies a profile folder, and Logger writes its log file inside that folder.
 */
using System;

namespace Utils
{
    public interface ILoggedUserContext
    {
        string ProfileDirPath { get; }
    }
}
