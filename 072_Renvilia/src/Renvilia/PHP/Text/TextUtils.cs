using System;

namespace Renvilia.PHP.Text
{
    /// <summary>
    /// Helpers over texts, spans and line breaks.
    /// </summary>
    public static class TextUtils
    {
        static readonly string[] s_numerals = CreateNumerals(-1, 10);

        static string[] CreateNumerals(int from, int to)
        {
            var numerals = new string[to - from + 1];
            for (int i = 0; i < numerals.Length; i++)
            {
                numerals[i] = (from + i).ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
            return numerals;
        }

        /// <summary>
        /// Gets the decimal text of <paramref name="number"/>; small numbers share one string instance.
        /// </summary>
        public static string GetNumeral(this int number)
            => number >= -1 && number <= 10
                ? s_numerals[number + 1]
                : number.ToString(System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>
        /// Gets the text of <paramref name="span"/> in <paramref name="text"/>.
        /// </summary>
        public static ReadOnlySpan<char> AsSpan(this string text, Span span) => text.AsSpan(span.Start, span.Length);

        /// <summary>
        /// Gets the text of <paramref name="span"/> in <paramref name="text"/>.
        /// </summary>
        public static string Substring(string text, Span span) => text.Substring(span.Start, span.Length);

        /// <summary>
        /// Gets the length of the line break at <paramref name="index"/>: 2 for <c>\r\n</c>, 1 for <c>\n</c> or <c>\r</c>,
        /// 0 where there is none.
        /// </summary>
        public static int LengthOfLineBreak(string text, int index) => LengthOfLineBreak(text.AsSpan(), index);

        /// <summary>
        /// Gets the length of the line break at <paramref name="index"/>: 2 for <c>\r\n</c>, 1 for <c>\n</c> or <c>\r</c>,
        /// 0 where there is none.
        /// </summary>
        public static int LengthOfLineBreak(ReadOnlySpan<char> text, int index)
        {
            if (index < 0 || index >= text.Length)
            {
                return 0;
            }

            switch (text[index])
            {
                case '\n':
                    return 1;
                case '\r':
                    return index + 1 < text.Length && text[index + 1] == '\n' ? 2 : 1;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Finds the first line break in <paramref name="text"/>.
        /// </summary>
        /// <returns>Its index, or -1 where there is none.</returns>
        public static int IndexOfLineBreak(ReadOnlySpan<char> text, out int length)
        {
            for (int i = 0; i < text.Length; i++)
            {
                length = LengthOfLineBreak(text, i);
                if (length != 0)
                {
                    return i;
                }
            }

            length = 0;
            return -1;
        }

        /// <summary>
        /// Gets the zero-based line of <paramref name="position"/>; positions past the text are on the last line,
        /// negative ones on the first.
        /// </summary>
        public static int GetLineFromPosition(this ILineBreaks lines, int position)
        {
            if (lines.TryGetLineAtPosition(position, out var line))
            {
                return line;
            }

            return position < 0 ? 0 : lines.Count;
        }

        /// <summary>
        /// Gets the zero-based line and column of <paramref name="position"/>.
        /// </summary>
        public static void GetLineColumnFromPosition(this ILineBreaks lines, int position, out int line, out int column)
        {
            line = GetLineFromPosition(lines, position);
            column = position - GetLineStart(lines, line);
        }

        /// <summary>
        /// Gets the span of the zero-based <paramref name="line"/>, its line break included.
        /// </summary>
        public static Span GetLineSpan(this ILineBreaks lines, int line)
        {
            var start = GetLineStart(lines, line);
            var end = line < lines.Count ? lines.EndOfLineBreak(line) : lines.TextLength;
            return Span.FromBounds(start, end);
        }

        static int GetLineStart(ILineBreaks lines, int line) => line > 0 ? lines.EndOfLineBreak(Math.Min(line, lines.Count) - 1) : 0;
    }
}
