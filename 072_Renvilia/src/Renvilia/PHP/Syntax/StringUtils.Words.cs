using System;

namespace Renvilia.PHP.Syntax
{
    public static partial class StringUtils
    {
        /// <summary>Case-insensitive ordinal comparison of a span with a string.</summary>
        public static bool EqualsOrdinalIgnoreCase(this ReadOnlySpan<char> a, string b) => a.Equals(b.AsSpan(), StringComparison.OrdinalIgnoreCase);

        /// <summary>The last character of <paramref name="text"/>, or <c>-1</c> if it is <c>null</c> or empty.</summary>
        public static int LastCharacter(this string text) => string.IsNullOrEmpty(text) ? -1 : text[text.Length - 1];

        /// <summary>Index of the first character that is not white space, or <c>-1</c> if there is none.</summary>
        public static int IndexOfNonWhiteSpace(this string text)
        {
            if (text != null)
            {
                for (int i = 0; i < text.Length; i++)
                {
                    if (!char.IsWhiteSpace(text[i])) return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// Whether <paramref name="text"/> starts with <paramref name="word"/> as a whole word: the word is not followed by a letter, digit or underscore.
        /// </summary>
        public static bool StartsWithWord(this ReadOnlySpan<char> text, ReadOnlySpan<char> word, StringComparison comparison)
        {
            if (!text.StartsWith(word, comparison))
            {
                return false;
            }

            return text.Length == word.Length || !(char.IsLetterOrDigit(text[word.Length]) || text[word.Length] == '_');
        }
    }
}
