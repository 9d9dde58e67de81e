using System;

namespace Renvilia.PHP.Syntax
{
    public static partial class StringUtils
    {
        /// <summary>
        /// Ordinal equality of a span of characters and a string.
        /// </summary>
        public static bool EqualsOrdinal(this ReadOnlySpan<char> a, string b) => a.Equals(b.AsSpan(), StringComparison.Ordinal);

        /// <summary>
        /// Whether the string ends with <paramref name="value"/>, compared ordinally; <c>false</c> for a <c>null</c> string.
        /// </summary>
        public static bool EndsWithOrdinal(this string str, string value) => str != null && str.EndsWith(value, StringComparison.Ordinal);

        /// <summary>
        /// Whether the string ends with <paramref name="value"/>, compared ordinally ignoring case; <c>false</c> for a <c>null</c> string.
        /// </summary>
        public static bool EndsWithOrdinalIgnoreCase(this string str, string value) => str != null && str.EndsWith(value, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Ordinal case-insensitive equality of a span of characters and a string.
        /// </summary>
        public static bool EqualsIgnoreCase(this ReadOnlySpan<char> a, string b) => a.Equals(b.AsSpan(), StringComparison.OrdinalIgnoreCase);
    }
}
