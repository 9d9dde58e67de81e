/*
 * Converts between leading whitespace and indentation levels or columns, and builds indentation
 * text, from the tab size and insert-spaces values read through IFormatSettings. CountIndent and
 * CountLeadingWhitespaceSize measure an existing line prefix. GetIndentationString checks its
 * arguments and hands the settings to IndentationString, which chooses tabs or spaces and gets the
 * text from TabString and SpaceString. No method keeps state between calls.
 */
using System;
using System.Linq;

namespace Renvilia.PHP.Formatter.Settings
{
    public static class FormatSettingsExtensions
    {
        /// <summary>
        /// Same count as the overload below, with the leftover spaces thrown away.
        /// </summary>
        internal static int CountIndent(this IFormatSettings settings, ReadOnlySpan<char> line)
        {
            return CountIndent(settings, line, out _);
        }

        /// <summary>
        /// Counts indentation levels from the leading spaces and tabs of the line.
        /// Spaces that do not fill a whole tab size are returned in <paramref name="remainingSpaces"/>.
        /// </summary>
        internal static int CountIndent(this IFormatSettings settings, ReadOnlySpan<char> line, out int remainingSpaces)
        {
            int spaces = 0;
            int tabs = 0;
            // A tab size below 1 is treated as 1, so the divisions further down never divide by
            // zero.
            int tabSize = Math.Max(1, settings.TabSize());
            
            // Spaces and tabs are counted in any mix and order until the first other character, so
            // " \t x" counts as one space and one tab.
            for (int i = 0; i < line.Length; i++)
            {
                if (line[i] == ' ')
                {
                    spaces++;
                }
                else if (line[i] == '\t')
                {
                    tabs++;
                }
                else
                {
                    break;
                }
            }

            // Example with tab size 4 and prefix "\t      ": 1 tab and 6 spaces give 6/4 + 1 = 2
            // levels and 6 % 4 = 2 remaining spaces.
            remainingSpaces = spaces % tabSize;

            return (spaces / tabSize) + tabs;
        }

        /// <summary>
        /// Counts leading whitespace characters in the <paramref name="text"/> represents how many columns it takes.
        /// </summary>
        /// <param name="text">Text to be searched.</param>
        /// <returns>Number of columns the leading whitespace takes.</returns>
        internal static int CountLeadingWhitespaceSize(this IFormatSettings settings, ReadOnlySpan<char> text)
        {
            int size = 0;

            foreach (var c in text)
            {
                // Each tab adds a full tab size, whatever column it starts at, so "\t  x" with tab
                // size 4 measures 6.
                if (c == '\t')
                {
                    size += settings.TabSize();
                    continue;
                }

                if (c == ' ')
                {
                    size++;
                    continue;
                }

                break;
            }

            return size;
        }

        /// <summary>
        /// Gets a column position corresponding to a level by taking into account the settings.
        /// </summary>
        internal static int ColumnFromLevel(this IFormatSettings settings, int level)
        {
            // Reads TabSize directly from the settings, with no clamp to at least 1, so a level is
            // always one tab width wide here.
            return level * settings.GetSettingValue<int>(KnownSettings.TabSize);
        }

        #region Strings

        static string TabString(int tabs)
        {
            // Counts 0 to 4 return fixed literals, larger counts build a new string, and negative
            // counts throw.
            switch (tabs)
            {
                case 0: return string.Empty;
                case 1: return "\t";
                case 2: return "\t\t";
                case 3: return "\t\t\t";
                case 4: return "\t\t\t\t";
                default:
                    if (tabs > 0) return new string('\t', tabs);
                    throw new ArgumentOutOfRangeException(nameof(tabs));
            }
        }

        internal static string SpaceString(int spaces)
        {
            // Common counts return fixed literals, other positive counts build a new string, and
            // negative counts throw.
            switch (spaces)
            {
                case 0: return string.Empty;
                case 1: return " ";
                case 2: return "  ";
                case 3: return "   ";
                case 4: return "    ";
                case 6: return "      ";
                case 8: return "        ";
                case 10: return "          ";
                case 12: return "            ";
                case 14: return "              ";
                case 16: return "                ";
                case 18: return "                  ";
                case 20: return "                    ";
                case 22: return "                      ";
                case 24: return "                        ";

                default:
                    if (spaces > 0) return new string(' ', spaces);
                    throw new ArgumentOutOfRangeException(nameof(spaces));
            }
        }

        internal static string IndentationString(int level, int chars, bool insertSpaces, int indentSize)
        {
            // Example with level 2, 3 extra chars and indent size 4: total 11 gives eleven spaces,
            // or with tabs 11/4 = 2 tabs plus 11 % 4 = 3 spaces.
            var totalsize = level * indentSize + chars;
            if (totalsize <= 0) return string.Empty;

            if (insertSpaces)
            {
                return SpaceString(totalsize);
            }
            else
            {
                // Needs a non-zero indentSize for the division and remainder.
                return TabString(totalsize / indentSize) + SpaceString(totalsize % indentSize);
            }
        }

        public static string GetIndentationString(this IFormatSettings settings, int levels)
        {
            if (settings == null)
            {
                throw new ArgumentNullException(nameof(settings));
            }

            if (levels < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(levels));
            }

            // Returning empty when the tab size is not positive also keeps IndentationString from
            // dividing by it.
            if (levels == 0 || settings.TabSize() <= 0)
            {
                return string.Empty;
            }

            return IndentationString(levels, 0, settings.GetSettingValue<bool>(KnownSettings.InsertSpaces), settings.TabSize());
        }

        #endregion
    }
}
