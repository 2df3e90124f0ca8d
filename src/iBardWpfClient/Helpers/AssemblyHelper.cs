using System;

namespace iBardWpfClient.Helpers
{
    public static class AssemblyHelper
    {
        public static string ApplicationName { get; set; }
        public static string GetAbsolutePath(string relativePath) { throw new NotImplementedException(); }
    }
}
