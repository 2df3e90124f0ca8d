// Stand-in for the Windows desktop API (user32 GetDesktopWindow): there is no Windows desktop here.
using System;

namespace IBardCommon.Platform
{
    public static class NativeMethods
    {
        /// <summary>The desktop has no window handle here: IntPtr.Zero, the handle no shell window has.</summary>
        public static IntPtr GetDesktopWindow()
        {
            return IntPtr.Zero;
        }
    }
}
