using System;

namespace Renvilia.PHP.Syntax
{
    public static partial class StringUtils
    {
        /// <summary>
        /// Splits the text at any of the <paramref name="separators"/> characters; empty parts are left out.
        /// </summary>
        public static SpanSplit Split(this ReadOnlySpan<char> text, ReadOnlySpan<char> separators) => new SpanSplit(text, separators);

        /// <summary>
        /// Splits the text at any of the <paramref name="separators"/> characters; empty parts are left out.
        /// </summary>
        public static SpanSplit Split(this ReadOnlySpan<char> text, string separators) => new SpanSplit(text, separators.AsSpan());

        /// <summary>
        /// The non-empty parts of a text between separator characters, enumerated without allocation.
        /// </summary>
        public readonly ref struct SpanSplit
        {
            readonly ReadOnlySpan<char> _text;
            readonly ReadOnlySpan<char> _separators;

            public SpanSplit(ReadOnlySpan<char> text, ReadOnlySpan<char> separators)
            {
                _text = text;
                _separators = separators;
            }

            public Enumerator GetEnumerator() => new Enumerator(_text, _separators);

            /// <summary>
            /// Position of the first part equal to <paramref name="part"/> (ordinal, case-insensitive) within the text,
            /// <see cref="Text.Span.Invalid"/> if there is none.
            /// </summary>
            public Text.Span SpanOf(ReadOnlySpan<char> part)
            {
                var e = GetEnumerator();
                while (e.MoveNext())
                {
                    if (e.Current.Equals(part, StringComparison.OrdinalIgnoreCase))
                    {
                        return new Text.Span(e.CurrentStart, e.Current.Length);
                    }
                }

                return Text.Span.Invalid;
            }

            /// <summary>
            /// The first part, empty if there is none.
            /// </summary>
            public ReadOnlySpan<char> FirstOrEmpty()
            {
                var e = GetEnumerator();
                return e.MoveNext() ? e.Current : ReadOnlySpan<char>.Empty;
            }

            public ref struct Enumerator
            {
                readonly ReadOnlySpan<char> _text;
                readonly ReadOnlySpan<char> _separators;
                int _next;

                public Enumerator(ReadOnlySpan<char> text, ReadOnlySpan<char> separators)
                {
                    _text = text;
                    _separators = separators;
                    _next = 0;
                    CurrentStart = 0;
                    Current = default;
                }

                /// <summary>The current part.</summary>
                public ReadOnlySpan<char> Current { get; private set; }

                /// <summary>Position of <see cref="Current"/> within the text.</summary>
                public int CurrentStart { get; private set; }

                public bool MoveNext()
                {
                    while (_next < _text.Length)
                    {
                        var rest = _text.Slice(_next);
                        var end = rest.IndexOfAny(_separators);
                        var length = end < 0 ? rest.Length : end;

                        CurrentStart = _next;
                        _next += length + 1;

                        if (length != 0)
                        {
                            Current = rest.Slice(0, length);
                            return true;
                        }
                    }

                    return false;
                }
            }
        }
    }
}
