/*
 * Cached value of type T, with ForceRefresh to reload it.
 */
using System;

namespace IBardCoreStructure.RemoteCommunication
{
    public interface ICachedItem<T>
    {
        T Value { get; }
        void ForceRefresh();
    }
}
