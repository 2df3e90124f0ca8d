using System;

namespace IBardCore.Utils
{
    public sealed class ResourceKeeper : IDisposable
    {
        public ResourceKeeper(Action acquire, Action release) { }
        public void Dispose() { throw new NotImplementedException(); }
    }
}
