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
    }
}
