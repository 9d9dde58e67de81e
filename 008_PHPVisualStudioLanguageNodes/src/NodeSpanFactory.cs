using PHP.VisualStudio.Language.Nodes.Ast;
using Renvilia.PHP.Errors;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;

namespace PHP.VisualStudio.Language.Nodes
{
    /// <summary>
    /// Creates the <see cref="INodeSpan"/> of nodes declared in source files.
    /// </summary>
    public sealed class NodeSpanFactory : INodeSpanFactory
    {
        /// <summary>
        /// The instance kept in the properties of parsed source units.
        /// </summary>
        public static readonly NodeSpanFactory Instance = new NodeSpanFactory();

        INodeSpan INodeSpanFactory.CreateNodeSpan(SourceUnit sourceUnit, Span span) => sourceUnit != null ? new SourceNodeSpan(sourceUnit, span) : null;

        /// <summary>
        /// Gets the span of <paramref name="span"/> in the file of <paramref name="ast"/>; <c>null</c> without an AST.
        /// </summary>
        public static INodeSpan CreateSpanRef(GlobalCode ast, Span span) => ast?.ContainingSourceUnit is SourceUnit unit ? new SourceNodeSpan(unit, span) : null;

        /// <summary>
        /// Gets the span of a position in a file that is not parsed; <c>null</c> without a file name.
        /// </summary>
        public static INodeSpan CreateSpanRef(string fileName, ShortPosition position) => fileName != null ? new FileNodeSpan(fileName, position) : null;

        sealed class SourceNodeSpan : INodeSpan
        {
            readonly Span _span;

            public SourceNodeSpan(SourceUnit unit, Span span)
            {
                SourceUnit = unit;
                _span = span;
            }

            public SourceUnit SourceUnit { get; }

            public string FileName => SourceUnit.FilePath;

            public string LibraryName => null;

            public ShortPosition Position => ToPosition(_span.Start);

            public ShortPosition PositionInFile => ToPositionInFile(_span.Start);

            public PositionRange RangeInFile => _span.IsValid ? new PositionRange(ToPositionInFile(_span.Start), ToPositionInFile(_span.End)) : PositionRange.Invalid;

            ShortPosition ToPosition(int position)
            {
                if (position < 0 || SourceUnit.LineBreaks == null)
                {
                    return ShortPosition.Invalid;
                }

                SourceUnit.LineBreaks.GetLineColumnFromPosition(position, out int line, out int column);
                return new ShortPosition(line, column);
            }

            ShortPosition ToPositionInFile(int position)
            {
                // a text mapped from another file (a template) reports the position in that file
                if (position >= 0 && SourceUnit.TryGetProjectionMapping() is ISpanMapping mapping)
                {
                    return mapping.TryMapToSource(position, out int line, out int column) ? new ShortPosition(line, column) : ShortPosition.Invalid;
                }

                return ToPosition(position);
            }

            public bool IsPseudoCode() => false;

            public bool IsPseudoCode(out string code, out int line, out int col)
            {
                code = null;
                line = col = 0;
                return false;
            }
        }

        sealed class FileNodeSpan : INodeSpan
        {
            public FileNodeSpan(string fileName, ShortPosition position)
            {
                FileName = fileName;
                Position = position;
            }

            public SourceUnit SourceUnit => null;

            public string FileName { get; }

            public string LibraryName => null;

            public ShortPosition Position { get; }

            public ShortPosition PositionInFile => Position;

            public PositionRange RangeInFile => new PositionRange(Position, Position);

            public bool IsPseudoCode() => false;

            public bool IsPseudoCode(out string code, out int line, out int col)
            {
                code = null;
                line = col = 0;
                return false;
            }
        }
    }
}
