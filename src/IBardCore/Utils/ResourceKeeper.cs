/*
 * Runs the acquire action once in the constructor and the release action at most once, on the
 * first Dispose. Later or concurrent Dispose calls do nothing, so a using block and an explicit
 * Dispose can both be present.
 */
using System;
using System.Threading;

namespace IBardCore.Utils
{
    /// <summary>
    /// Acquires a resource when made and releases it once when disposed
    /// </summary>
    public sealed class ResourceKeeper : IDisposable
    {
        private Action release;

        public ResourceKeeper(Action acquire, Action release)
        {
            if (acquire == null)
                throw new ArgumentNullException("acquire");
            if (release == null)
                throw new ArgumentNullException("release");
            acquire();
            this.release = release;
        }

        public void Dispose()
        {
            // Taking the action and nulling the field in one atomic step means two threads
            // disposing at once cannot both run release.
            Action toRun = Interlocked.Exchange(ref release, null);
            if (toRun != null)
                toRun();
        }
    }
}
