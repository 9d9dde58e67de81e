using System;

namespace Renvilia.PHP.Syntax
{
    /// <summary>
    /// Helpers over characters and strings of a source text.
    /// </summary>
    public static partial class StringUtils
    {
        /// <summary>
        /// Whether <paramref name="ch"/> is a space or a tab.
        /// </summary>
        public static bool IsTabOrSpace(this char ch) => ch == ' ' || ch == '\t';

        /// <summary>
        /// Whether <paramref name="ch"/> is a character of a line break, <c>\n</c> or <c>\r</c>.
        /// </summary>
        public static bool IsNewLineCharacter(this char ch) => ch == '\n' || ch == '\r';

        /// <summary>
        /// Ordinal, case-insensitive equality; two nulls are equal, null and a string are not.
        /// </summary>
        public static bool EqualsOrdinalIgnoreCase(this string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    }
}
