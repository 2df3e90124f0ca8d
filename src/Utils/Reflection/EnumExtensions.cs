/*
 * Gives an enum value's text, exactly what ToString returns.
 */
using System;

namespace Utils.Reflection
{
    public static class EnumExtensions
    {
        public static string StringValueOf(this Enum value)
        {
            return value.ToString();
        }
    }
}
