using System;

namespace IBardCommon.Platform
{
    public static class NativeMethods
    {
        public static IntPtr GetDesktopWindow() { throw new NotImplementedException(); }
    }
}
