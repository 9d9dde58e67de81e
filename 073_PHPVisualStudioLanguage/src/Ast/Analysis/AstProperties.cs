using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Projection;
using PHP.VisualStudio.Language.Editor;
using System;
using System.Linq;

namespace PHP.VisualStudio.Language.Ast.Analysis
{
    /// <summary>
    /// Reads the snapshot, document and version that parsing stored on a source unit.
    /// </summary>
    internal static class AstProperties
    {
        /// <summary>
        /// Gets element's <see cref="ITextVersion"/> from presenter's underlaying <see cref="ITextSnapshot"/> or <c>null</c>.
        /// </summary>
        public static ITextVersion GetTextVersion(this Renvilia.PHP.Syntax.Ast.GlobalCode ast)
        {
            return GetTextVersion(ast.ContainingSourceUnit);
        }

        /// <summary>
        /// Gets elements's <see cref="ITextVersion"/> from presenter's underlaying <see cref="ITextSnapshot"/> or <c>null</c>.
        /// </summary>
        public static ITextVersion GetTextVersion(this Renvilia.PHP.Syntax.SourceUnit unit)
        {
            // Null when the unit was parsed from a string without a snapshot.
            return GetTextSnapshot(unit)?.Version;
        }

        /// <summary>
        /// Gets <see cref="ITextSnapshot"/> used by current AST. Can be <c>null</c> reference.
        /// </summary>
        public static ITextSnapshot GetTextSnapshot(this Renvilia.PHP.Syntax.Ast.GlobalCode ast)
        {
            return GetTextSnapshot(ast.ContainingSourceUnit);
        }

        /// <summary>
        /// Gets <see cref="ITextSnapshot"/> used by given source unit. Can be <c>null</c> reference.
        /// </summary>
        public static ITextSnapshot GetTextSnapshot(this Renvilia.PHP.Syntax.SourceUnit unit)
        {
            return unit.GetProperty<ITextSnapshot>();
        }

        /// <summary>
        /// Gets <see cref="ITextDocument"/> used by given source unit. Can be <c>null</c> reference.
        /// After the snapshot is replaced this should be changed to null too.
        /// </summary>
        public static ITextDocument GetTextDocument(this Renvilia.PHP.Syntax.SourceUnit unit)
        {
            return unit.GetProperty<ITextDocument>();
        }

        /// <summary>
        /// Gets the text buffer.
        /// </summary>
        public static ITextBuffer GetTextBuffer(this Renvilia.PHP.Syntax.Ast.GlobalCode ast)
        {
            // The buffer comes from the stored snapshot's version, so it is null whenever no
            // snapshot was stored.
            return ast.GetTextVersion()?.TextBuffer;
        }
    }
}
