using System;
using System.Linq;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Projection;
using Microsoft.VisualStudio.TextManager.Interop;
using Renvilia.PHP.CodeSense.Parser;
using PHP.VisualStudio.Language.Classify;

namespace PHP.VisualStudio.Language
{
    /// <summary>
    /// Helpers over editor buffers.
    /// </summary>
    internal static class TextBufferExtension
    {
        /// <summary>
        /// The tokens of the buffer, kept up to date with its text (see <see cref="TokensProvider.GetTokens"/>).
        /// </summary>
        public static TokensBuffer GetTokens(this ITextBuffer buffer) => TokensProvider.GetTokens(buffer);

        /// <summary>
        /// The buffer of the file on disk: the buffer itself, or for a projection buffer the first of its sources
        /// (depth-first) that is neither a projection nor inert; <c>null</c> for an inert buffer.
        /// </summary>
        public static ITextBuffer GetDiskBuffer(this ITextBuffer buffer)
        {
            if (string.Equals(buffer.ContentType.TypeName, "inert", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            return buffer is IProjectionBuffer projection
                ? projection.SourceBuffers.Select(GetDiskBuffer).FirstOrDefault(b => b != null)
                : buffer;
        }

        /// <summary>
        /// Whether <paramref name="encoding"/> is UTF-8 that writes the byte order mark.
        /// </summary>
        public static bool IsUTF8WithSignature(this System.Text.Encoding encoding) => encoding is System.Text.UTF8Encoding && encoding.GetPreamble().Length != 0;

        /// <summary>
        /// The legacy text buffer (<see cref="IVsTextBuffer"/>) behind the editor buffer, if any.
        /// </summary>
        public static IVsTextBuffer GetBufferAdapter(this ITextBuffer buffer) => EditorParts.EditorAdaptersFactoryService.GetBufferAdapter(buffer);

        /// <summary>
        /// The legacy text view (<see cref="IVsTextView"/>) behind the editor view, if any.
        /// </summary>
        public static IVsTextView GetViewAdapter(this Microsoft.VisualStudio.Text.Editor.ITextView view) => EditorParts.EditorAdaptersFactoryService.GetViewAdapter(view);

        /// <summary>
        /// The code model node of the file whose syntax tree is <paramref name="ast"/>.
        /// </summary>
        public static PHP.VisualStudio.Language.Nodes.Ast.GlobalCodeNode GetNode(this Renvilia.PHP.Syntax.Ast.GlobalCode ast) => PHP.VisualStudio.Language.Nodes.Ast.GlobalCodeNode.GetNode(ast);

        /// <summary>
        /// The PHPDoc of a node declared in code, or <c>null</c>.
        /// </summary>
        public static Renvilia.PHP.Ast.DocBlock.IDocBlock GetDocBlock(this Renvilia.PHP.Nodes.INode node) => (node as PHP.VisualStudio.Language.Nodes.Ast.BaseAstNode)?.PHPDocBlock;
    }
}
