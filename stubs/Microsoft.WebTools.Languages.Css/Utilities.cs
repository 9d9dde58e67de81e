// Stand-in: helpers of the web tools' CSS library; only the members that the parts use.
using System;
using System.Collections.Generic;
using Microsoft.WebTools.Languages.Shared.Text;

namespace Microsoft.WebTools.Languages.Css.Utilities
{
    /// <summary>Ranges kept in order of their start.</summary>
    public class SortedRangeList<T> : IReadOnlyList<T> where T : ITextRange
    {
        private readonly List<T> _items = new List<T>();

        public int Count => _items.Count;
        public T this[int index] => _items[index];

        public void Add(T item)
        {
            int i = _items.Count;
            while (i > 0 && _items[i - 1].Start > item.Start)
            {
                i--;
            }
            _items.Insert(i, item);
        }

        public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public static class TextProviderExtensions
    {
        /// <summary>The first line break used in the text, or the environment's.</summary>
        public static string GetLineBreakText(this ITextProvider text)
        {
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] == '\r')
                {
                    return i + 1 < text.Length && text[i + 1] == '\n' ? "\r\n" : "\r";
                }
                if (text[i] == '\n')
                {
                    return "\n";
                }
            }
            return Environment.NewLine;
        }

        /// <summary>Whether <paramref name="length"/> characters at <paramref name="position"/> equal those of another text.</summary>
        public static bool CompareTo(this ITextProvider text, int position, ITextProvider other, int otherPosition, int length, bool ignoreCase)
        {
            if (position < 0 || otherPosition < 0 || position + length > text.Length || otherPosition + length > other.Length)
            {
                return false;
            }
            return string.Compare(text.GetText(position, length), other.GetText(otherPosition, length),
                ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal) == 0;
        }
    }

    /// <summary>Text of a string.</summary>
    public sealed class StringTextProvider : ITextProvider
    {
        private readonly string _text;

        public StringTextProvider(string text) => _text = text ?? string.Empty;

        public int Length => _text.Length;
        public char this[int position] => position >= 0 && position < _text.Length ? _text[position] : '\0';
        public string GetText(int position, int length) => _text.Substring(position, length);
        public string GetText(ITextRange range) => _text.Substring(range.Start, range.Length);
    }
}
