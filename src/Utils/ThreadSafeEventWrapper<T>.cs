using System;

namespace Utils
{
    /// <summary>
    /// An event whose handlers may be added, removed and raised from any thread;
    /// handlers run outside the lock, on the raising thread
    /// </summary>
    public sealed class ThreadSafeEventWrapper<T>
    {
        private readonly object handlersLock = new object();
        private EventHandler<T> handlers;

        public void AddHandler(EventHandler<T> handler)
        {
            lock (handlersLock)
            {
                handlers += handler;
            }
        }

        public void RemoveHandler(EventHandler<T> handler)
        {
            lock (handlersLock)
            {
                handlers -= handler;
            }
        }

        public void Raise(object sender, T args)
        {
            EventHandler<T> current;
            lock (handlersLock)
            {
                current = handlers;
            }
            if (current != null)
                current(sender, args);
        }
    }
}
