/*
 * Converts between indentation text, indent levels and column widths, using a settings object's
 * TabSize and InsertSpaces. The level and column helpers both funnel into IndentationString, which
 * first measures the target width in columns and then renders it. CountLeadingWhitespaceSize
 * measures existing indentation in the same column units.
 */
using System;

namespace Renvilia.PHP.Formatter
{
    internal static class FormatSettingsExtensions
    {
        /// <summary>
        /// Each tab counts as a full TabSize rather than advancing to the next tab stop, and
        /// counting stops at the first other character. With TabSize 4, a space followed by a tab
        /// yields 5, and an empty span yields 0.
        /// </summary>
        public static int CountLeadingWhitespaceSize(this IFormatSettings settings, ReadOnlySpan<char> text)
        {
            int size = 0;
            foreach (var ch in text)
            {
                if (ch == '\t')
                {
                    size += settings.TabSize;
                }
                else if (ch == ' ')
                {
                    size++;
                }
                else
                {
                    break;
                }
            }

            return size;
        }

        public static string IndentationStringFromLevel(this IFormatSettings settings, int level)
        {
            return IndentationString(level, 0, settings.InsertSpaces, settings.TabSize);
        }

        public static string IndentationStringFromColumn(this IFormatSettings settings, int size)
        {
            return IndentationString(0, size, settings.InsertSpaces, settings.TabSize);
        }

        /// <summary>
        /// Gives the same width that IndentationStringFromLevel renders, for example column 12 for
        /// level 3 at TabSize 4.
        /// </summary>
        public static int ColumnFromLevel(this IFormatSettings settings, int level)
        {
            return level * settings.TabSize;
        }

        private static string TabString(int tabs)
        {
            // Counts 0 to 4 return literals without allocating. Larger counts build a new string,
            // and negative counts throw ArgumentOutOfRangeException.
            return tabs switch
            {
                0 => "",
                1 => "\t",
                2 => "\t\t",
                3 => "\t\t\t",
                4 => "\t\t\t\t",
                _ => tabs > 0 ? new string('\t', tabs) : throw new ArgumentOutOfRangeException(nameof(tabs)),
            };
        }

        public static string SpaceString(int spaces)
        {
            // Common widths come from literals; other positive widths allocate a new string, and
            // negative widths throw.
            return spaces switch
            {
                0 => "",
                1 => " ",
                2 => "  ",
                3 => "   ",
                4 => "    ",
                6 => "      ",
                8 => "        ",
                12 => "            ",
                _ => spaces > 0 ? new string(' ', spaces) : throw new ArgumentOutOfRangeException(nameof(spaces)),
            };
        }

        internal static string IndentationString(int level, int chars, bool insertSpaces, int tabSize)
        {
            // Width in columns: level 1, chars 6 and tabSize 4 give 10. With spaces that is ten
            // spaces; with tabs it is two tabs (10 / 4) plus two spaces (10 % 4).
            int size = (level * tabSize) + chars;

            if (insertSpaces)
            {
                return SpaceString(size);
            }
            else
            {
                return TabString(size / tabSize) + SpaceString(size % tabSize);
            }
        }
    }
}
