using Renvilia.PHP.Text;
using Renvilia.PHP.Syntax;
using System;
using System.Linq;
using PHP.VisualStudio.Language.Nodes;

namespace PHP.VisualStudio
{
    static class StringUtils
    {
        /// <summary>
        /// Upper case of an ASCII letter; other characters are returned unchanged.
        /// </summary>
        public static char ToUpperAsciiInvariant(char ch) => Renvilia.PHP.Syntax.StringUtils.ToUpperAsciiInvariant(ch);

        /// <summary>
        /// Upper case of <paramref name="ch"/> for culture-insensitive comparison.
        /// </summary>
        public static char UpperCaseOrdinal(this char ch) => char.ToUpperInvariant(ch);

        /// <summary>
        /// Index of the first character that is not white space, or -1.
        /// </summary>
        public static int IndexOfNonWhiteSpace(this ReadOnlySpan<char> text)
        {
            for (int i = 0; i < text.Length; i++)
            {
                if (!char.IsWhiteSpace(text[i]))
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// Test for culture-insensitive equality.
        /// </summary>
        /// <param name="a">First string.</param>
        /// <param name="b">Other string to test for equality against.</param>
        public static bool EqualsInvariantIgnoreCase(this string a, string b)
        {
            // Two nulls are equal; null against a string is not.
            if (a == null || b == null) return a == b;
            else return a.Equals(b, StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// Test for ordinal equality.
        /// </summary>
        /// <param name="a">First string.</param>
        /// <param name="b">Other string to test for equality against.</param>
        public static bool EqualsOrdinalIgnoreCase(this string a, string b)
        {
            if (a == null || b == null) return a == b;
            else return a.Equals(b, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Performs ignore case, ordinal comparison whether the string starts with given data.
        /// </summary>
        public static bool StartsWithOrdinalIgnoreCaseAt(this string str, string data, int at)
        {
            // The data must fit wholly inside str from at onward; an empty data string always
            // matches.
            if (at + data.Length > str.Length)
            {
                return false;
            }

            //
            int a = at;
            for (int j = 0; j < data.Length; j++)
            {
                var c1 = str[a];
                var c2 = data[j];

                //
                if (c1 != c2 && c1.UpperCaseOrdinal() != c2.UpperCaseOrdinal())
                {
                    return false;
                }

                //
                a++;
            }

            //
            return true;
        }

        /// <summary>
        /// Tests whether specified identifier equals string. Underscores can be omitted, Camel-Cased words can be stripped.
        /// </summary>
        /// <param name="identifier">Full identifier.</param>
        /// <param name="abbrevation">Identifier abbrevation.</param>
        /// <returns>True if the word initials of <paramref name="identifier"/> match <paramref name="abbrevation"/>.</returns>
        public static bool IsAbbrevation(this string identifier, string abbrevation)
        {
            // An abbreviation needs at least two characters and must be shorter than the
            // identifier.
            if (identifier.Length > abbrevation.Length && abbrevation.Length > 1)
            {
                char prevchr = '\0';
                int abbrindex = 0;
                char expected = abbrevation[0];

                for (int i = 0; i < identifier.Length; i++)
                {
                    var chr = identifier[i];

                    // check only first character of words
                    if (prevchr != '\0' && prevchr != '_' && prevchr != '$' && prevchr != '\\' && (!char.IsUpper(chr) || !char.IsLower(prevchr)))
                    {
                        prevchr = chr;
                        continue;
                    }

                    //
                    if (char.IsLetter(chr))
                    {
                        // Letters at word starts must equal the expected abbreviation character
                        // exactly, case included.
                        if (expected != chr) return false;

                        // When the abbreviation is used up, expected becomes '\0', so any later
                        // word start that is a letter fails the match.
                        if (++abbrindex < abbrevation.Length)
                        {
                            expected = abbrevation[abbrindex];
                        }
                        else
                        {
                            if (abbrindex > abbrevation.Length) return false;
                            expected = '\0';
                        }
                    }

                    prevchr = chr;
                }

                // "getUserName" with "gUN" gives true; word starts that are not letters, such as
                // digits, are ignored.
                return abbrindex >= abbrevation.Length;
            }

            return false;
        }

        /// <summary>
        /// Gets substring at given span.
        /// </summary>
        /// <param name="text">String to get substring from.</param>
        /// <param name="span">Borders of substring.</param>
        /// <returns></returns>
        public static string Substring(this string text, Span span)
        {
            // The span must lie inside text, or Substring throws.
            return text.Substring(span.Start, span.Length);
        }

        /// <summary>
        /// Tests whether the string ends with specified character.
        /// </summary>
        /// <param name="text">Reference to string.</param>
        /// <param name="ch">Character to be tested for to be the last one.</param>
        /// <returns><c>True</c> if the last character is <paramref name="ch"/>.</returns>
        public static bool EndsWith(this string text, char ch) => !string.IsNullOrEmpty(text) && text[text.Length - 1] == ch;

        /// <summary>
        /// Test if substring is composed of whitespaces.
        /// </summary>
        /// <param name="text">Input string.</param>
        /// <param name="start">Start index.</param>
        /// <param name="count">Number of characters to inspect.</param>
        /// <returns></returns>
        public static bool IsWhiteSpace(this string text, int start, int count)
        {
            // A zero or negative count counts as whitespace.
            if (count > 0)
            {
                // Characters past the string's end are not inspected, so a range running past it
                // can still give true.
                for (int i = start; i < text.Length && i < start + count; i++)
                {
                    if (!char.IsWhiteSpace(text, i))
                        return false;
                }
            }

            return true;
        }
    }
}
