using System.Threading;

namespace Utils
{
    /// <summary>
    /// Guards a Dispose: <see cref="CheckFirstTime"/> is true for the first caller only, whatever the thread
    /// </summary>
    public sealed class ThreadSafeDisposeController
    {
        private int called;

        public bool CheckFirstTime()
        {
            return Interlocked.Exchange(ref called, 1) == 0;
        }
    }
}
