using System;

namespace Utils
{
    public static class EqualityHelper<T>
    {
        public static int GetHashCode(object value) { throw new NotImplementedException(); }
        public static bool Equals(T self, object other, Func<T, T, bool> comparer) { throw new NotImplementedException(); }
    }
}
