using System.Text;

namespace Renvilia.VisualStudio.Html.Formatting
{
    /// <summary>
    /// Indent widths and strings, with tabs advancing to the next tab stop.
    /// </summary>
    public class IndentBuilder
    {
        /// <summary>
        /// The width in columns of <paramref name="text"/> (leading whitespace); a tab moves to the
        /// next multiple of <paramref name="tabSize"/>.
        /// </summary>
        public static int TextLengthInSpaces(string text, int tabSize)
        {
            int length = 0;
            foreach (char ch in text)
            {
                if (ch == '\t' && tabSize > 0)
                {
                    length += tabSize - (length % tabSize);
                }
                else
                {
                    length++;
                }
            }
            return length;
        }

        /// <summary>
        /// Whitespace that is <paramref name="size"/> columns wide: spaces, or with
        /// <see cref="IndentType.Tabs"/> as many tabs as fit and spaces for the rest.
        /// </summary>
        public static string GetIndentString(int size, IndentType indentType, int tabSize)
        {
            if (size <= 0)
            {
                return string.Empty;
            }
            if (indentType == IndentType.Spaces || tabSize <= 0)
            {
                return new string(' ', size);
            }
            var builder = new StringBuilder();
            builder.Append('\t', size / tabSize);
            builder.Append(' ', size % tabSize);
            return builder.ToString();
        }
    }
}
