using Renvilia.PHP.Text;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.DocComments;
using Renvilia.PHP.Errors;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Syntax.Ast;
using PHP.VisualStudio.Language.Ast;
using System;
using PHP.VisualStudio.Language.Nodes.Project;

namespace Renvilia.PHP.LanguageServer.Text
{
    /// <summary>
    /// Creator of <see cref="PhpSourceUnit"/>.
    /// </summary>
    sealed class PhpSourceUnitProvider : SourceUnitProvider
    {
        /// <summary>
        /// Gets default instance of the provider.
        /// </summary>
        internal static readonly PhpSourceUnitProvider Shared = new PhpSourceUnitProvider();

        /// <summary>
        /// Private constructor; only the Shared instance exists.
        /// </summary>
        private PhpSourceUnitProvider()
        {
        }

        /// <summary>
        /// Shall not be called.
        /// </summary>
        /// <exception cref="InvalidOperationException">Always thrown.</exception>
        public override AstSourceUnit Create(string/*!*/filePath, string/*!*/cfgRootPath, LanguageFeatures languageFeatures, PHP.Syntax.Lexer.LexicalStates initialLexicalState = PHP.Syntax.Lexer.LexicalStates.INITIAL)
        {
            // Units are built directly from documents, never through this path-based factory.
            throw new InvalidOperationException("Should not be reached");
        }
    }
}
