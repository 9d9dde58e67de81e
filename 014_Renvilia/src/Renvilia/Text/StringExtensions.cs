using System;

namespace Renvilia.Text
{
    /// <summary>
    /// Helpers over text spans.
    /// </summary>
    public static class StringExtensions
    {
        /// <summary>
        /// Gets the leading run of spaces and tabs of the text, e.g. the indentation of a line.
        /// </summary>
        public static ReadOnlySpan<char> GetWhitespaceSpan(this ReadOnlySpan<char> text)
        {
            int i = 0;
            while (i < text.Length && (text[i] == ' ' || text[i] == '\t'))
            {
                i++;
            }

            return text.Slice(0, i);
        }

        /// <summary>
        /// Parses the text as a decimal number: digits only, without sign or separators; <c>false</c> when the text is
        /// empty, holds another character or does not fit a <see cref="long"/>.
        /// </summary>
        public static bool TryParseLong(this ReadOnlySpan<char> text, out long value)
        {
            value = 0;
            if (text.IsEmpty)
            {
                return false;
            }

            for (int i = 0; i < text.Length; i++)
            {
                var digit = text[i] - '0';
                if (digit < 0 || digit > 9 || value > (long.MaxValue - digit) / 10)
                {
                    value = 0;
                    return false;
                }

                value = value * 10 + digit;
            }

            return true;
        }
    }
}
