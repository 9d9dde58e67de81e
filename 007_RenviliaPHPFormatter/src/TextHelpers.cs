using System;
using System.Collections.Generic;
using Renvilia.PHP.Text;

namespace Renvilia.PHP.Formatter
{
    internal static class TextHelpers
    {
        /// <summary>
        /// Splits on any break TextUtils recognizes; the break characters are not part of the
        /// returned lines, and a null text yields nothing.
        /// </summary>
        public static IEnumerable<ReadOnlyMemory<char>> EnumerateLines(string text)
        {
            if (text == null)
            {
                yield break;
            }

            var start = 0; // beginning of the line
            int i = 0;   // iterates through the text
            for (; i < text.Length; )
            {
                int breaklen = TextUtils.LengthOfLineBreak(text, i);
                if (breaklen == 0)
                {
                    i++;    // just iterate, not a line break
                    continue;
                }
                else
                {
                    // A break at position 0 yields an empty first line, and consecutive breaks
                    // yield empty lines between them.
                    yield return text.AsMemory(start, i - start);
                    // Skipping the whole break length keeps a two-character break from producing
                    // an extra empty line.
                    i += breaklen;
                    start = i;
                }
            }

            // Text ending in a break yields no trailing empty line.
            if (start < text.Length)
            {
                // last line not ending with any breakline character
                yield return text.AsMemory(start);
            }
        }
    }
}
