// Stand-in: text ranges and text providers of the web tools' shared library; only the members that the
// parts call.
using System;

namespace Microsoft.WebTools.Languages.Shared.Text
{
    public interface ITextRange
    {
        int Start { get; }
        int End { get; }
        int Length { get; }
    }

    public interface ITextProvider
    {
        int Length { get; }
        char this[int position] { get; }
        string GetText(int position, int length);
        string GetText(ITextRange range);
    }

    /// <summary>A range of text: <see cref="Start"/> inclusive, <see cref="End"/> exclusive.</summary>
    public class TextRange : ITextRange
    {
        public TextRange(int start, int length)
        {
            if (length < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(length));
            }
            Start = start;
            Length = length;
        }

        public virtual int Start { get; protected set; }
        public virtual int Length { get; protected set; }
        public virtual int End => Start + Length;

        /// <summary>Whether <paramref name="range"/> lies wholly inside this range.</summary>
        public bool Contains(ITextRange range) => range.Start >= Start && range.End <= End;

        public static TextRange FromBounds(int start, int end) => new TextRange(start, end - start);

        /// <summary>The common part of two ranges; an empty range at the later start where they do not meet.</summary>
        public static TextRange Intersection(ITextRange range1, ITextRange range2)
        {
            int start = Math.Max(range1.Start, range2.Start);
            int end = Math.Min(range1.End, range2.End);
            return end <= start ? new TextRange(start, 0) : FromBounds(start, end);
        }

        public override string ToString() => "[" + Start + "..." + End + ")";
    }
}

namespace Microsoft.WebTools.Languages.Shared.Text
{
    /// <summary>Which edits next to a range belong to it.</summary>
    [System.Flags]
    public enum AdditionalContentInclusion
    {
        None = 0,
        Leading = 1,
        After = 2,
        LeftSeparator = 4,
        Outside = 8,
    }

    /// <summary>
    /// Ranges kept in order of position, with lookups by position.
    /// </summary>
    public class TextRangeCollection<T> : System.Collections.Generic.IEnumerable<T> where T : ITextRange
    {
        private readonly System.Collections.Generic.List<T> _items = new System.Collections.Generic.List<T>();

        public int Count => _items.Count;

        public T this[int index] => _items[index];

        public virtual void Add(T item) => _items.Add(item);

        public virtual void Add(System.Collections.Generic.IEnumerable<T> items) => _items.AddRange(items);

        public virtual void Clear() => _items.Clear();

        public void Sort() => _items.Sort((a, b) => a.Start.CompareTo(b.Start));

        /// <summary>Index of the first item that does not lie wholly before <paramref name="position"/>, or -1.</summary>
        public int GetFirstItemAfterOrAtPosition(int position)
        {
            int lo = 0, hi = _items.Count;
            while (lo < hi)
            {
                int mid = (lo + hi) / 2;
                if (_items[mid].End <= position && _items[mid].Start < position)
                {
                    lo = mid + 1;
                }
                else
                {
                    hi = mid;
                }
            }
            return lo < _items.Count ? lo : -1;
        }

        /// <summary>Index of the last item that starts before <paramref name="position"/>, or -1.</summary>
        public int GetFirstItemBeforePosition(int position)
        {
            int lo = 0, hi = _items.Count;
            while (lo < hi)
            {
                int mid = (lo + hi) / 2;
                if (_items[mid].Start < position)
                {
                    lo = mid + 1;
                }
                else
                {
                    hi = mid;
                }
            }
            return lo - 1;
        }

        public System.Collections.Generic.IEnumerator<T> GetEnumerator() => _items.GetEnumerator();

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
