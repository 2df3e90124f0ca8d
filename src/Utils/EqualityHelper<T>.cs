using System;

namespace Utils
{
    /// <summary>
    /// Helps a type implement Equals and GetHashCode over one of its keys
    /// </summary>
    public static class EqualityHelper<T>
    {
        public static int GetHashCode(object value)
        {
            return value == null ? 0 : value.GetHashCode();
        }

        /// <summary>
        /// True when other is the same object as self, or a T that comparer finds equal to self
        /// </summary>
        public static bool Equals(T self, object other, Func<T, T, bool> comparer)
        {
            if (ReferenceEquals(self, other))
                return true;
            if (self == null || !(other is T))
                return false;
            return comparer(self, (T)other);
        }
    }
}
