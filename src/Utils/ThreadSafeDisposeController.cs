using System;

namespace Utils
{
    public sealed class ThreadSafeDisposeController
    {
        public bool CheckFirstTime() { throw new NotImplementedException(); }
    }
}
