// A stand-in for the IDE's project framework (Microsoft.VisualStudioTools.Parsing), which no registry
// serves: a position in a source file, written from the PHP project package's declarations.
using System;

namespace Microsoft.VisualStudioTools.Parsing
{
    /// <summary>A position in a source file: character index, 1-based line and column.</summary>
    public struct SourceLocation : IEquatable<SourceLocation>
    {
        public SourceLocation(int index, int line, int column)
        {
            Index = index;
            Line = line;
            Column = column;
        }

        public int Index { get; }
        public int Line { get; }
        public int Column { get; }

        public bool Equals(SourceLocation other) => Index == other.Index && Line == other.Line && Column == other.Column;
        public override bool Equals(object obj) => obj is SourceLocation other && Equals(other);
        public override int GetHashCode() => (Line << 16) ^ Column;
        public override string ToString() => $"({Line},{Column})";
    }
}
