using System.Collections.Generic;

namespace PHP.VisualStudio
{
    /// <summary>
    /// Line breaks in text: <c>\r\n</c>, <c>\n</c> or <c>\r</c>.
    /// </summary>
    internal static class NewLineUtils
    {
        /// <summary>
        /// Whether <paramref name="ch"/> is a character of a line break.
        /// </summary>
        public static bool IsNewLineCharacter(char ch) => ch == '\n' || ch == '\r';

        /// <summary>
        /// Length of the line break at <paramref name="position"/>: 2 for <c>\r\n</c>, 1 for <c>\n</c> or <c>\r</c>, 0 for no line break.
        /// </summary>
        public static int NewLineLength(string text, int position)
        {
            if (position < 0 || position >= text.Length)
            {
                return 0;
            }

            switch (text[position])
            {
                case '\r':
                    return position + 1 < text.Length && text[position + 1] == '\n' ? 2 : 1;
                case '\n':
                    return 1;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// The lines of <paramref name="text"/> without their line breaks; text ending with a line break ends with an empty line.
        /// </summary>
        public static IList<string> SplitToLines(string text)
        {
            var lines = new List<string>();
            int start = 0;
            for (int i = 0; i < text.Length;)
            {
                int length = NewLineLength(text, i);
                if (length != 0)
                {
                    lines.Add(text.Substring(start, i - start));
                    i += length;
                    start = i;
                }
                else
                {
                    i++;
                }
            }

            lines.Add(text.Substring(start));
            return lines;
        }
    }
}
