/*
 * Ties a text span to its source unit so a node's location can be reported as a file, a start
 * position and a length. Position is rebuilt from the span start on each access, PositionInFile
 * equals it, and the node never reports a library or pseudo-code.
 */
using Renvilia.PHP.Errors;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Syntax;
using System;

namespace Renvilia.PHP.CodeSense.Tables.Implementation
{
    internal sealed class NodeSpan : INodeSpan
    {
        private readonly SourceUnit _unit;
        private readonly Text.Span _span;

        public NodeSpan(SourceUnit unit, Text.Span span)
        {
            // FileName and Position both dereference the unit, so a null unit is rejected here.
            if (unit == null) throw new ArgumentNullException();
            _unit = unit;
            _span = span;
        }

        public SourceUnit SourceUnit => _unit;

        public string FileName => _unit.FilePath;

        public string LibraryName => null;

        public ShortPosition Position => new ShortPosition(new Text.TextPoint(_unit, _span.Start));

        public ShortPosition PositionInFile => Position;

        public PositionRange RangeInFile => new PositionRange(Position, _span.Length);

        public bool IsPseudoCode() => false;

        public bool IsPseudoCode(out string code, out int line, out int col)
        {
            // Out values are reset to null and zero because this node never represents
            // pseudo-code.
            code = null;
            line = col = 0;
            return false;
        }
    }
}
