/*
 * Reads the process account from Environment. IsSystem compares the user name with SYSTEM ignoring
 * case, and Name gives the domain and user joined by a backslash.
 */
using System;

namespace Utils.Helpers
{
    /// <summary>
    /// The account the process runs under
    /// </summary>
    public static class WindowsPrincipalHelper
    {
        public static bool IsSystem
        {
            get { return string.Equals(Environment.UserName, "SYSTEM", StringComparison.OrdinalIgnoreCase); }
        }

        public static string Name
        {
            get { return Environment.UserDomainName + "\\" + Environment.UserName; }
        }
    }
}
