using System;

namespace Utils.Helpers
{
    public static class WindowsPrincipalHelper
    {
        public static bool IsSystem { get; set; }
        public static string Name { get; set; }
    }
}
