/*
 * Compares times by whole seconds: integer division of ticks drops fractions, so 10:00:00.100
 * equals 10:00:00.900.
 */
using System;

namespace Utils
{
    public static class DateTimeExtensions
    {
        public static bool AreDatesEqualIgnoringMiliseconds(this DateTime self, DateTime other)
        {
            return self.Ticks / TimeSpan.TicksPerSecond == other.Ticks / TimeSpan.TicksPerSecond;
        }
    }
}
