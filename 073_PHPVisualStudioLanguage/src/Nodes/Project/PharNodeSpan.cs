using Renvilia.PHP.Errors;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;

namespace PHP.VisualStudio.Language.Nodes.Project
{
    /// <summary>
    /// A location within an entry of a PHAR archive. The editor opens the entry as a temporary copy (<see cref="PreparePhysicalPath"/>).
    /// </summary>
    internal sealed class PharNodeSpan : INodeSpan, IInternalNodeSpan
    {
        readonly PharProject _phar;

        /// <summary>The start of the entry <paramref name="entryName"/>.</summary>
        public PharNodeSpan(PharProject phar, string entryName)
            : this(phar, entryName, 0, 0)
        {
        }

        /// <summary>The zero-based <paramref name="line"/> and <paramref name="column"/> in the entry <paramref name="entryName"/>.</summary>
        public PharNodeSpan(PharProject phar, string entryName, int line, int column)
        {
            _phar = phar;
            EntryName = phar.GetEntryPathOfNode(entryName);
            Position = new ShortPosition(line, column);
        }

        /// <summary>The <paramref name="span"/> within the parsed entry <paramref name="ast"/>.</summary>
        public PharNodeSpan(PharProject phar, IAstNode ast, Span span)
        {
            _phar = phar;
            SourceUnit = (ast as LangElement)?.ContainingSourceUnit;
            EntryName = phar.GetEntryPathOfNode(SourceUnit?.FilePath);
            Position = SourceUnit?.LineBreaks != null && span.IsValid
                ? new ShortPosition(new TextPoint(SourceUnit, span.Start))
                : ShortPosition.Invalid;
            Length = span.IsValid ? span.Length : 0;
        }

        /// <summary>Path of the entry within the archive.</summary>
        public string EntryName { get; }

        /// <summary>The code of the entry.</summary>
        public string EntryCode => _phar.GetPharEntryContent(EntryName);

        /// <summary>Length of the location, 0 when only its start is known.</summary>
        public int Length { get; }

        public SourceUnit SourceUnit { get; }

        public string FileName => PharProject.PharFileScheme + _phar.PharFilePath + "/" + EntryName;

        public string LibraryName => _phar.ProjectName;

        public ShortPosition Position { get; }

        public ShortPosition PositionInFile => Position;

        public PositionRange RangeInFile => new PositionRange(Position, new ShortPosition(Position.Line, Position.Column + Length));

        public bool IsPseudoCode() => false;

        public bool IsPseudoCode(out string code, out int line, out int col)
        {
            code = null;
            line = col = 0;
            return false;
        }

        public string PreparePhysicalPath() => _phar.ExtractEntryToTemp(EntryName);
    }
}
