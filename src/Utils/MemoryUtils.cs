using System;

namespace Utils
{
    public static class MemoryUtils
    {
        public static void ReleaseCurrProcWorkingSet() { throw new NotImplementedException(); }
    }
}
