using System;
using System.Diagnostics;

namespace Renvilia.PHP.Text
{
    /// <summary>
    /// A range of characters in a source text, given by its start offset and length.
    /// </summary>
    [DebuggerDisplay("[{Start}..{End})")]
    public readonly struct Span : IEquatable<Span>
    {
        /// <summary>
        /// The span that stands for no location; its <see cref="Start"/> is negative.
        /// </summary>
        public static Span Invalid => new Span(-1, 0);

        /// <summary>
        /// Offset of the first character.
        /// </summary>
        public int Start { get; }

        /// <summary>
        /// Number of characters.
        /// </summary>
        public int Length { get; }

        /// <summary>
        /// Offset after the last character.
        /// </summary>
        public int End => Start + Length;

        /// <summary>
        /// Whether the span points into the text.
        /// </summary>
        public bool IsValid => Start >= 0 && Length >= 0;

        /// <summary>
        /// Whether the span covers no character.
        /// </summary>
        public bool IsEmpty => Length == 0;

        public Span(int start, int length)
        {
            Start = start;
            Length = length;
        }

        /// <summary>
        /// Creates a span from its start and end offsets.
        /// </summary>
        public static Span FromBounds(int start, int end) => new Span(start, end - start);

        /// <summary>
        /// The smallest span covering both spans; an invalid span gives way to the other.
        /// </summary>
        public static Span Combine(Span left, Span right)
        {
            if (!left.IsValid) return right;
            if (!right.IsValid) return left;
            return FromBounds(Math.Min(left.Start, right.Start), Math.Max(left.End, right.End));
        }

        /// <summary>
        /// Whether <paramref name="position"/> lies within the span, its end excluded.
        /// </summary>
        /// <summary>
        /// The part of this span from <paramref name="start"/> (relative to <see cref="Start"/>) to its end.
        /// </summary>
        public Span Slice(int start) => new Span(Start + start, Length - start);

        /// <summary>
        /// The part of this span from <paramref name="start"/> (relative to <see cref="Start"/>) of the given length.
        /// </summary>
        public Span Slice(int start, int length) => new Span(Start + start, length);

        public bool Contains(int position) => IsValid && position >= Start && position < End;

        /// <summary>
        /// Whether <paramref name="span"/> lies within this span.
        /// </summary>
        public bool Contains(Span span) => IsValid && span.IsValid && span.Start >= Start && span.End <= End;

        /// <summary>
        /// Whether <paramref name="position"/> lies within the span, its end included.
        /// </summary>
        public bool IntersectsWith(int position) => IsValid && position >= Start && position <= End;

        /// <summary>
        /// Whether the two spans touch or overlap.
        /// </summary>
        public bool IntersectsWith(Span span) => IsValid && span.IsValid && span.Start <= End && span.End >= Start;

        /// <summary>
        /// Whether the two spans share at least one character.
        /// </summary>
        public bool OverlapsWith(Span span) => IsValid && span.IsValid && Math.Max(Start, span.Start) < Math.Min(End, span.End);

        /// <summary>
        /// The common part of the two spans, or <see cref="Invalid"/> where they do not intersect.
        /// </summary>
        public Span Intersection(Span span)
        {
            if (!IntersectsWith(span)) return Invalid;
            return FromBounds(Math.Max(Start, span.Start), Math.Min(End, span.End));
        }

        /// <summary>
        /// The text the span covers in <paramref name="text"/>.
        /// </summary>
        public string GetText(string text) => text.Substring(Start, Length);

        public bool Equals(Span other) => Start == other.Start && Length == other.Length;

        public override bool Equals(object obj) => obj is Span span && Equals(span);

        public override int GetHashCode() => Start ^ (Length << 16);

        public static bool operator ==(Span left, Span right) => left.Equals(right);

        public static bool operator !=(Span left, Span right) => !left.Equals(right);

        public override string ToString() => IsValid ? $"[{Start}..{End})" : "invalid";
    }
}
