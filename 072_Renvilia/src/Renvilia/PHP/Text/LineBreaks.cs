using System;
using System.Collections.Generic;

namespace Renvilia.PHP.Text
{
    /// <summary>
    /// Line breaks of a text, found once when created. A line break is <c>\r\n</c>, <c>\n</c> or <c>\r</c>.
    /// </summary>
    public sealed class LineBreaks : ILineBreaks
    {
        /// <summary>
        /// Offsets right after each line break, ascending.
        /// </summary>
        readonly int[] _ends;

        readonly int _textLength;

        LineBreaks(int[] ends, int textLength)
        {
            _ends = ends;
            _textLength = textLength;
        }

        /// <summary>
        /// Finds the line breaks of <paramref name="text"/>; <c>null</c> counts as an empty text.
        /// </summary>
        public static LineBreaks Create(string text) => Create((text ?? string.Empty).AsSpan());

        /// <summary>
        /// Finds the line breaks of <paramref name="text"/>.
        /// </summary>
        public static LineBreaks Create(ReadOnlySpan<char> text)
        {
            var ends = new List<int>();
            for (int i = 0; i < text.Length; i++)
            {
                var len = TextUtils.LengthOfLineBreak(text, i);
                if (len != 0)
                {
                    i += len - 1;
                    ends.Add(i + 1);
                }
            }

            return new LineBreaks(ends.ToArray(), text.Length);
        }

        public int Count => _ends.Length;

        public int TextLength => _textLength;

        public int EndOfLineBreak(int index) => _ends[index];

        public bool TryGetLineAtPosition(int position, out int line)
        {
            if (position < 0 || position > _textLength)
            {
                line = 0;
                return false;
            }

            // the first line break ending after the position closes its line
            int index = Array.BinarySearch(_ends, position);
            line = index >= 0 ? index + 1 : ~index;
            return true;
        }
    }
}
