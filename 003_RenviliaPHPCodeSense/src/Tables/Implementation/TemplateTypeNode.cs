/*
 * Turns a type alias doc tag into a named node: the name and identifier span come from the tag,
 * and the summary joins the backticked alias type with the tag description. Location data depends
 * on the optional scope element, which is walked up to its containing GlobalCode to reach the
 * source unit. Line and column come from the unit's line breaks, and the in-file position prefers
 * an ISpanMapping stored on the unit. The qualified name is the bare name, and completion inserts
 * that name without a replacement span.
 */
using System;
using System.Diagnostics;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;
using Renvilia.PHP.Ast.DocBlock;
using Renvilia.PHP.DocComments.Tags;
using Renvilia.PHP.Errors;

namespace Renvilia.PHP.CodeSense.Tables.Implementation
{
    /// <summary>
    /// Type alias declaration.
    /// </summary>
    [DebuggerDisplay("{Name,nq}")]
    sealed class TemplateTypeNode : INode, IHasName, INodeWithQualifiedName, Nodes.Tables.ITableWithQualifiedName, INodeWithCompletionText, INodeWithSpan, INodeSpan
    {
        readonly ILangElement _scope;

        #region INode

        public NodeKind Kind => (NodeKind)0x40010;

        #endregion

        #region IHasName

        public string Name { get; }

        public string Summary { get; }

        #endregion

        #region INodeWithSpan, INodeSpan

        /// <summary>
        /// Without a scope there is no source unit to resolve positions against, so no span object
        /// is exposed; with a scope the node serves as its own span.
        /// </summary>
        public INodeSpan NodeSpan => (_scope != null) ? this : null;

        public SourceUnit SourceUnit => _scope?.LookupContainingElement<GlobalCode>()?.ContainingSourceUnit;
        string INodeSpan.FileName => this.SourceUnit?.FilePath;
        string INodeSpan.LibraryName => null;

        readonly Text.Span _span;

        ShortPosition INodeSpan.Position
        {
            get
            {
                var unit = this.SourceUnit;
                // An invalid identifier span or a missing unit yields the default position instead
                // of computing line and column from an unusable offset.
                if (unit != null && _span.IsValid)
                {
                    TextUtils.GetLineColumnFromPosition(unit.LineBreaks, _span.Start, out var line, out var column);
                    return new ShortPosition(line, column);
                }
                return default;
            }
        }
        ShortPosition INodeSpan.PositionInFile
        {
            get
            {
                var mapping = this.SourceUnit.GetProperty<ISpanMapping>();
                // The mapping translates the unit offset back to a line and column in the original
                // source; when the unit has no mapping or it cannot map the offset, the unit-based
                // position is used.
                if (mapping != null && mapping.TryMapToSource(_span.Start, out var line, out var column))
                {
                    return new ShortPosition(line, column);
                }
                return ((INodeSpan)this).Position;
            }
        }
        /// <summary>
        /// The range starts at the mapped position and covers only the alias identifier's length.
        /// </summary>
        PositionRange INodeSpan.RangeInFile => new PositionRange(((INodeSpan)this).PositionInFile, _span.Length);

        #endregion

        #region INodeWithQualifiedName

        public QualifiedName QualifiedName => new QualifiedName(new Name(this.Name));

        #endregion

        #region INodeWithCompletionText

        public string Replacement => this.Name;

        public Text.Span ReplacementSpan => Text.Span.Invalid;

        #endregion

        public TemplateTypeNode(TypeAliasTag tag, ILangElement scope = null)
        {
            // Only the tag is required; scope may be null, which disables all position
            // information.
            if (tag == null)
                throw new ArgumentNullException(nameof(tag));

            Name = tag.Identifier.Name.Value;
            // For example, TypeName "int|string" with Description "Row id" gives
            // "`int|string`\nRow id"; with an empty TypeName only the description remains, and
            // Trim drops the trailing newline when the description is empty.
            Summary = $"{(string.IsNullOrEmpty(tag.TypeName) ? string.Empty : ("`" + tag.TypeName + "`\n"))}{tag.Description}".Trim();
            _scope = scope;
            // The span is the identifier's, not the whole tag's, so navigation lands on the alias
            // name.
            _span = tag.Identifier.Span;
        }

        #region INodeSpan

        bool INodeSpan.IsPseudoCode() => false;
        bool INodeSpan.IsPseudoCode(out string code, out int line, out int col) { code = null; line = col = 0; return false; }

        #endregion
    }
}
