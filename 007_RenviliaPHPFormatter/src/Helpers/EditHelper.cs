using System;
using System.Collections.Generic;

namespace Renvilia.PHP.Formatter.Helpers
{
    /// <summary>
    /// Turns the gap between old text and formatted text into minimal replacement edits, under the
    /// assumption that formatting changed only whitespace, plus anything the flags allow.
    /// </summary>
    public class EditHelper
    {
        /// <summary>
        /// Defines possible format <see cref="Flags"/> to perspective format data.
        /// </summary>
        [Flags]
        public enum Flags
        {
            Default = 0,
            /// <summary>
            /// Character case from old data is used in incremental changes.
            /// </summary>
            IgnoreCase = 1,

            /// <summary>
            /// Formatting of operators <c>= ' "</c> is ignored and old character case is used.
            /// </summary>
            IgnoreAddedOperators = 2,

            /// <summary>
            /// Formatting of inserted commas <c>,</c> is ignored.
            /// </summary>
            IgnoreAddedCommas = 4,

            /// <summary>
            /// Formatting of inserted semicolons <c>;</c> is ignored.
            /// </summary>
            IgnoreAddedSemicolons = 8,

            /// <summary>
            /// Formatting of removed semicolons <c>;</c> is ignored.
            /// </summary>
            IgnoreRemovedSemicolons = 16,
        }

        public class ContentsDoNotMatchException : Exception
        {
            public int Line { get; }
            public ContentsDoNotMatchException(string original, string formatted, int line) : base($"Original:\n```\n{original}\n```\nFormatted:\n```\n{formatted}\n```")
            {
                Line = line;
            }

            public string ToUserMessage()
            {
                return string.Format(Resources.FormattingContentsDoNotMatch, Line);
            }
        }

        /// <summary>
        /// <see cref="Flags"/> used when formatting PHP documents.
        /// </summary>
        public const Flags PhpFormatFlags = Flags.Default;

        /// <summary>
        /// <see cref="Flags"/> used when formatting HTML documents.
        /// HTML compression must be ignored due to script and style tags.
        /// </summary>
        public const Flags HtmlFormatFlags = EditHelper.Flags.IgnoreCase | EditHelper.Flags.IgnoreAddedOperators | EditHelper.Flags.IgnoreAddedSemicolons;

        /// <summary>
        /// Yields pairs of a span in oldcontent and the replacement text from newcontent, in
        /// increasing order. Throws ContentsDoNotMatchException when the texts differ in more than
        /// the allowed ways.
        /// </summary>
        public static IEnumerable<KeyValuePair<Renvilia.PHP.Text.Span, string>> EnumerateEdits(string newcontent, string oldcontent, Flags flags = Flags.Default)
        {
            int ipos1 = 0, ipos2 = 0; //current position in both strings
            int ipos1b, ipos2b;  //position of the first difference in step
            int charcount;      //number of equal characters in step
            int difcount;       //number of difference characters in step

            do
            {
                //advance the equal characters
                charcount = Advance(newcontent, ref ipos1, oldcontent, ref ipos2);

                ipos1b = ipos1;
                ipos2b = ipos2;

                // advance differences
                difcount = AdvanceWhitespace(newcontent, ref ipos1, oldcontent, ref ipos2);

                if ((flags & Flags.IgnoreCase) != 0)
                {
                    difcount += AdvanceDifferentCasing(newcontent, ref ipos1, oldcontent, ref ipos2);
                }

                if ((flags & Flags.IgnoreAddedOperators) != 0)
                {
                    difcount += AdvanceAddedCharacters(newcontent, ref ipos1, oldcontent, ref ipos2, IsAllowedAddedOperator);
                }

                if ((flags & Flags.IgnoreAddedCommas) != 0)
                {
                    difcount += AdvanceAddedCharacters(newcontent, ref ipos1, oldcontent, ref ipos2, IsComma);
                }

                if ((flags & Flags.IgnoreAddedSemicolons) != 0)
                {
                    difcount += AdvanceAddedCharacters(newcontent, ref ipos1, oldcontent, ref ipos2, IsSemicolon);
                }

                if ((flags & Flags.IgnoreRemovedSemicolons) != 0)
                {
                    difcount += AdvanceRemovedCharacters(newcontent, ref ipos1, oldcontent, ref ipos2, IsSemicolon);
                }

                //if some character was changed, return changed block
                if (difcount != 0)
                    yield return new KeyValuePair<PHP.Text.Span, string>( PHP.Text.Span.FromBounds(ipos2b, ipos2), newcontent.Substring(ipos1b, ipos1 - ipos1b));

            } while (difcount + charcount != 0);

            //check for a different lenght - should not, but let's be carefull
            if (ipos1 < newcontent.Length || ipos2 < oldcontent.Length)
            {
                string original = null;
                string formatted = null;


                int line = -1;
                // Building the message must not hide the mismatch, so any failure here is
                // swallowed and line stays -1, giving a reported line of 0.
                try
                {
                    original = GetLineFromCharIndex(oldcontent, ipos2b, out line).ToString();
                    formatted = GetLineFromCharIndex(newcontent, ipos1b, out var _).ToString();
                }
                catch
                {
                    // ignored
                }

                // The line count is zero-based, so one is added to report it one-based.
                throw new ContentsDoNotMatchException(original, formatted, line + 1);
            }
        }

        static int PreviousNewLineIndex(string str, int index)
        {
            // Iterate backwards until \n or just return beginning of string
            return Math.Max(
                0,
                str.LastIndexOf("\n", index, index));
        }

        static int NextNewLineIndex(string str, int index)
        {
            // Iterate forwards until \n or just return end of string
            var nextnl = str.IndexOf("\n", index, str.Length - index);
            if (nextnl >= 0) return nextnl;

            return str.Length;
        }

        static ReadOnlySpan<char> range(string str, int start, int end)
        {
            int length = end - start;
            return str.AsSpan(start, length);
        }

        static ReadOnlySpan<char> GetLineFromCharIndex(string str, int index, out int line)
        {
            var start = PreviousNewLineIndex(str, index);
            var end = NextNewLineIndex(str, index);
            // Counting newlines before the line end gives the zero-based line number, e.g.
            // "a\nb\nc" at index 3 gives line 1.
            line = range(str, 0, end).Count('\n');

            return range(str, start, end).Trim("\r\n".AsSpan());
        }

        static int Advance(string str1, ref int pos1, string str2, ref int pos2)
        {
            int count = 0;
            while (pos1 < str1.Length && pos2 < str2.Length && str1[pos1] == str2[pos2])
            {
                pos1++; pos2++; count++;
            }
            return count;
        }

        static int AdvanceWhitespace(string newcontent, ref int newcontentpos, string oldcontent, ref int oldcontentpos)
        {
            int count = 0;

            while (oldcontentpos < oldcontent.Length && char.IsWhiteSpace(oldcontent[oldcontentpos]))
            {
                oldcontentpos++; count++;
            }

            while (newcontentpos < newcontent.Length && char.IsWhiteSpace(newcontent[newcontentpos]))
            {
                newcontentpos++; count++;
            }

            return count;
        }

        static int AdvanceDifferentCasing(string str1, ref int pos1, string str2, ref int pos2)
        {
            int count = 0;
            while (pos1 < str1.Length && pos2 < str2.Length)
            {
                var ch1 = str1[pos1];
                var ch2 = str2[pos2];
                // Stops on equal characters too, so exact matches are left to Advance and only
                // case-only differences are counted here.
                if (ch1 == ch2 || char.ToLowerInvariant(ch1) != char.ToLowerInvariant(ch2))
                    break;

                pos1++;
                pos2++;
                count++;
            }
            return count;
        }

        static bool IsAllowedAddedOperator(char ch) => ch == '=' || ch == '\'' || ch == '"';

        static bool IsComma(char ch) => ch == ',';

        static bool IsSemicolon(char ch) => ch == ';';

        static int AdvanceAddedCharacters(string newcontent, ref int newcontentpos, string oldcontent, ref int oldcontentpos, Func<char, bool> isAllowedChar)
        {
            int count = 0;
            while (newcontentpos < newcontent.Length)
            {
                var ch1 = newcontent[newcontentpos];
                var ch2 = oldcontentpos < oldcontent.Length ? oldcontent[oldcontentpos] : '\0';

                // The added char is consumed only from the new text, and only when the old text
                // does not have an allowed char at that spot. The end of the old text reads as
                // '\0'.
                if (isAllowedChar(ch1) && ch1 != ch2 && !isAllowedChar(ch2))
                {
                    // Added character
                    newcontentpos++;
                    count++;
                }
                else
                {
                    break;
                }
            }
            return count;
        }

        static int AdvanceRemovedCharacters(string newText, ref int newcontentpos, string oldText, ref int oldcontentpos, Func<char, bool> predicate)
        {
            int count = 0;
            // The removed char is consumed only from the old text, and only while the new text has
            // no such char at its current position.
            while (oldcontentpos < oldText.Length && predicate(oldText[oldcontentpos]) && (newcontentpos >= newText.Length || !predicate(newText[newcontentpos])))
            {
                // Character was deleted
                oldcontentpos++;
                count++;
            }
            return count;
        }
    }

}
