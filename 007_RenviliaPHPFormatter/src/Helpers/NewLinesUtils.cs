using System;
using Renvilia.PHP.Text;

namespace Renvilia.PHP.Formatter.Helpers
{
    internal static class NewLinesUtils
    {
        /// <summary>
        /// Gets value indicating the character is any type of supported new line.
        /// </summary>
        public static bool IsNewLineCharacter(this char ch) => ch == '\n' || ch == '\r';

        /// <summary>
        /// Counts number of new line characters.
        /// </summary>
        public static int CountNewLines(this string str) => CountNewLines(str.AsSpan());

        /// <summary>
        /// Counts number of new line characters.
        /// </summary>
        public static int CountNewLines(this ReadOnlySpan<char> str)
        {
            int count = 0;
            var remaining = str;
            while (remaining.Length > 0)
            {
                // Slicing by the reported break length makes a multi-character break count once,
                // if IndexOfLineBreak reports it that way.
                var index = TextUtils.IndexOfLineBreak(remaining, out var length);
                if (index < 0)
                {
                    break;
                }
                count++;
                remaining = remaining.Slice(index + length);
            }

            return count;
        }

        /// <summary>
        /// Gets a value indicating the string contains any supported new line.
        /// </summary>
        public static bool ContainsNewLine(this string str) => TextUtils.IndexOfLineBreak(str.AsSpan(), out var _) >= 0;
    }
}
