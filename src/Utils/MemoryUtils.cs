using System;

namespace Utils
{
    public static class MemoryUtils
    {
        /// <summary>
        /// Gives memory back after periodic work; portable form: a full garbage collection
        /// (Windows would also trim the working set with SetProcessWorkingSetSize)
        /// </summary>
        public static void ReleaseCurrProcWorkingSet()
        {
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }
    }
}
