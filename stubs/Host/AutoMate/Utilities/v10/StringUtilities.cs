// Stand-in for the host program's utility library.
using System;

namespace AutoMate.Utilities.v10
{
    /// <summary>
    /// String helpers of the host.
    /// </summary>
    public static class StringUtilities
    {
        /// <summary>
        /// Parses an enum value by name, ignoring case; text that names no value gives the fallback.
        /// </summary>
        public static T StringToEnum<T>(this String value, T fallback) where T : struct
        {
            T result;
            return Enum.TryParse<T>(value, true, out result) && Enum.IsDefined(typeof(T), result) ? result : fallback;
        }
    }
}
