using System;

namespace Utils
{
    public sealed class ThreadSafeEventWrapper<T>
    {
        public void AddHandler(EventHandler<T> handler) { throw new NotImplementedException(); }
        public void RemoveHandler(EventHandler<T> handler) { throw new NotImplementedException(); }
        public void Raise(object sender, T args) { throw new NotImplementedException(); }
    }
}
