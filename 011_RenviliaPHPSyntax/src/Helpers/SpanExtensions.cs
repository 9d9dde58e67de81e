/*
 * Derives sub-spans positioned relative to a Span's own start. Invalid spans come back as
 * Span.Invalid before any argument check.
 */
using Renvilia.PHP.Text;
using System;
using System.Linq;

namespace Renvilia.PHP.Syntax.Helpers
{
    public static class SpanExtensions
    {
        public static Span Slice(this Span span, int from, int length)
        {
            if (!span.IsValid) return Span.Invalid;
            if (from < 0 || from > span.Length) throw new ArgumentOutOfRangeException(nameof(from));
            if (length < 0 || from + length > span.Length) throw new ArgumentOutOfRangeException(nameof(length));
            // Offsets are relative to span.Start: Start 10, Length 5, Slice(2, 3) passes (2+3 ≤ 5)
            // and yields Start 12, Length 3.
            return new Span(span.Start + from, length);
        }
        public static Span Slice(this Span span, int from)
        {
            if (!span.IsValid) return Span.Invalid;
            if (from < 0 || from > span.Length) throw new ArgumentOutOfRangeException(nameof(from));
            // If from equals Length, the result is an empty span at the end.
            return new Span(span.Start + from, span.Length - from);
        }

        public static Span SliceEnd(this Span span, int length)
        {
            if (!span.IsValid) return Span.Invalid;
            if (length > span.Length) throw new ArgumentOutOfRangeException(nameof(length));
            // Counts back from span.End, so the result ends where the source ends.
            return new Span(span.End - length, length);
        }
    }
}
