using System;

namespace Renvilia.PHP.ControlFlow
{
    /// <summary>
    /// Splits spans into segments without allocating.
    /// </summary>
    public static class SplitStringExtension
    {
        /// <summary>
        /// Enumerates the segments of <paramref name="input"/> between any of the
        /// <paramref name="separators"/> characters; consecutive separators give empty segments.
        /// </summary>
        public static SplitStringEnumerator<char> SplitEx(this ReadOnlySpan<char> input, ReadOnlySpan<char> separators)
            => new SplitStringEnumerator<char>(input, separators);

        /// <summary>
        /// Enumerator over the segments of a span. A copy continues from the copied position, so
        /// it can be passed by value to try a match and resume from the same place. Once all
        /// segments are read, <see cref="Current"/> is empty.
        /// </summary>
        public ref struct SplitStringEnumerator<T> where T : IEquatable<T>
        {
            ReadOnlySpan<T> _rest;
            readonly ReadOnlySpan<T> _separators;
            bool _done;

            public SplitStringEnumerator(ReadOnlySpan<T> input, ReadOnlySpan<T> separators)
            {
                _rest = input;
                _separators = separators;
                _done = false;
                Current = default;
            }

            public ReadOnlySpan<T> Current { get; private set; }

            public SplitStringEnumerator<T> GetEnumerator() => this;

            public bool MoveNext()
            {
                if (_done)
                {
                    Current = default;
                    return false;
                }

                int index = _rest.IndexOfAny(_separators);
                if (index < 0)
                {
                    // the last segment
                    Current = _rest;
                    _rest = default;
                    _done = true;
                }
                else
                {
                    Current = _rest.Slice(0, index);
                    _rest = _rest.Slice(index + 1);
                }

                return true;
            }
        }
    }
}
