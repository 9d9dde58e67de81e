using System;

namespace Renvilia.PHP.Syntax
{
    public static partial class StringUtils
    {
        /// <summary>
        /// Ordinal equality of a span of characters and a string.
        /// </summary>
        public static bool EqualsOrdinal(this ReadOnlySpan<char> a, string b) => a.Equals(b.AsSpan(), StringComparison.Ordinal);
    }
}
