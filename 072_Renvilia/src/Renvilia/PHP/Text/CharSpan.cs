using System;

namespace Renvilia.PHP.Text
{
    /// <summary>
    /// A run of characters within a text buffer, kept without copying the characters.
    /// </summary>
    public readonly struct CharSpan
    {
        /// <summary>
        /// The text the span points into.
        /// </summary>
        public ReadOnlyMemory<char> Buffer { get; }

        /// <summary>
        /// Offset of the first character in <see cref="Buffer"/>.
        /// </summary>
        public int Start { get; }

        /// <summary>
        /// Number of characters.
        /// </summary>
        public int Length { get; }

        public CharSpan(ReadOnlyMemory<char> buffer, int start, int length)
        {
            Buffer = buffer;
            Start = start;
            Length = length;
        }

        /// <summary>
        /// The characters of the span.
        /// </summary>
        public ReadOnlySpan<char> AsSpan() => Buffer.Span.Slice(Start, Length);

        /// <summary>
        /// Whether the span holds exactly the characters of <paramref name="value"/> (ordinal comparison).
        /// </summary>
        public bool Equals(string value) => value != null && AsSpan().SequenceEqual(value.AsSpan());

        public override string ToString() => AsSpan().ToString();
    }
}
