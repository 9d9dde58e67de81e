/*
 * A completion and navigation item for a PHP file path. The node serves as its own span, pointing
 * at the start of the file with no source unit or library. It never reports pseudo-code, and its
 * name is the file path.
 */
using Renvilia.PHP.Errors;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Text;
using System;

namespace Renvilia.PHP.CodeSense.Tables.Implementation
{
    /// <summary>
    /// The INode representing a php file.
    /// </summary>
    internal sealed class FileNode : INode, INodeWithSpan, INodeWithCompletionText, INodeSpan
    {
        #region INode

        public string Summary => null;

        public NodeKind Kind => NodeKind.File;

        public string Name => this.FileName;

        #endregion

        #region INodeWithSpan

        public INodeSpan NodeSpan => this;

        #endregion

        #region INodeSpan

        public SourceUnit SourceUnit => null;

        public string FileName { get; }

        public string LibraryName => null;

        public ShortPosition Position => new ShortPosition(0, 0);

        public ShortPosition PositionInFile => Position;

        public PositionRange RangeInFile => new PositionRange(Position, 0);

        public string Replacement => null;

        public Span ReplacementSpan { get; }

        #endregion

        public FileNode(string path, Span replaceSpan)
        {
            // A null path throws here, since Name and FileName return the path unchanged.
            this.FileName = path ?? throw new ArgumentNullException(nameof(path));
            this.ReplacementSpan = replaceSpan;
        }

        public bool IsPseudoCode()
        {
            return false;
        }

        public bool IsPseudoCode(out string code, out int line, out int col)
        {
            // The out values are reset to null and zero before false is returned.
            code = null;
            line = col = 0;
            return false;
        }
    }
}
