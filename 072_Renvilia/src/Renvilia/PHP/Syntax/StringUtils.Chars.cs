namespace Renvilia.PHP.Syntax
{
    public static partial class StringUtils
    {
        /// <summary>
        /// Counts the occurrences of <paramref name="ch"/> in the text; <c>null</c> text has none.
        /// </summary>
        public static int CharsCount(this string text, char ch)
        {
            int count = 0;
            if (text != null)
            {
                for (int i = 0; i < text.Length; i++)
                {
                    if (text[i] == ch) count++;
                }
            }

            return count;
        }

        /// <summary>
        /// Upper-cases an ASCII letter; other characters are returned unchanged.
        /// </summary>
        public static char ToUpperAsciiInvariant(char ch) => ch >= 'a' && ch <= 'z' ? (char)(ch - ('a' - 'A')) : ch;
    }
}
