using System;

namespace Utils
{
    public static class Logger
    {
        public static void WriteException(Exception exception) { throw new NotImplementedException(); }
        public static void WriteException(ILoggedUserContext context, Exception exception) { throw new NotImplementedException(); }
        public static void WriteText(string format, object[] args) { throw new NotImplementedException(); }
        public static void WriteText(ILoggedUserContext context, string text) { throw new NotImplementedException(); }
    }
}
