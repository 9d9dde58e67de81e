using System;
using System.Text;

namespace Renvilia.Text
{
    /// <summary>
    /// Replacing whole words in a text.
    /// </summary>
    internal static class StringReplaceExtensions
    {
        /// <summary>
        /// Replaces each occurrence of <paramref name="word"/> (case-insensitive) that stands as a whole
        /// word, i.e. is bounded by the start or end of the text or by one of <paramref name="separators"/>.
        /// </summary>
        public static string ReplaceWord(this string text, string word, string replacement, ReadOnlySpan<char> separators)
        {
            if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(word))
            {
                return text;
            }

            StringBuilder result = null;
            int copied = 0;
            int index = 0;

            while ((index = text.IndexOf(word, index, StringComparison.OrdinalIgnoreCase)) >= 0)
            {
                int end = index + word.Length;
                bool startsWord = index == 0 || separators.IndexOf(text[index - 1]) >= 0;
                bool endsWord = end == text.Length || separators.IndexOf(text[end]) >= 0;

                if (startsWord && endsWord)
                {
                    result ??= new StringBuilder(text.Length + replacement.Length);
                    result.Append(text, copied, index - copied);
                    result.Append(replacement);
                    copied = end;
                }

                index = end;
            }

            if (result == null)
            {
                return text;
            }

            result.Append(text, copied, text.Length - copied);
            return result.ToString();
        }
    }
}
