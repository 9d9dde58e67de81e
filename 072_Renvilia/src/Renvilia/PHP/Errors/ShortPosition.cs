using System;
using Renvilia.PHP.Text;

namespace Renvilia.PHP.Errors
{
    /// <summary>
    /// Zero-based line and column of a place in a source file.
    /// </summary>
    public readonly struct ShortPosition : IEquatable<ShortPosition>
    {
        /// <summary>
        /// The position that stands for no place; its line is negative.
        /// </summary>
        public static ShortPosition Invalid => new ShortPosition(-1, -1);

        public int Line { get; }

        public int Column { get; }

        /// <summary>
        /// Whether the position points into a file.
        /// </summary>
        public bool IsValid => Line >= 0 && Column >= 0;

        public ShortPosition(int line, int column)
        {
            Line = line;
            Column = column;
        }

        public ShortPosition(TextPoint point)
            : this(point.Line, point.Column)
        {
        }

        public bool Equals(ShortPosition other) => Line == other.Line && Column == other.Column;

        public override bool Equals(object obj) => obj is ShortPosition other && Equals(other);

        public override int GetHashCode() => Line ^ (Column << 12);

        public static bool operator ==(ShortPosition left, ShortPosition right) => left.Equals(right);

        public static bool operator !=(ShortPosition left, ShortPosition right) => !left.Equals(right);

        public override string ToString() => $"({Line},{Column})";
    }
}
