/*
 * Creates AstSourceUnit instances from code, a file name and language features. Shared is the
 * default instance, and subclasses can override Create.
 */
using System.Diagnostics.CodeAnalysis;

namespace PHP.VisualStudio.Language.Ast
{
    public class SourceUnitProvider
    {
        public static readonly SourceUnitProvider Shared = new SourceUnitProvider();

        protected SourceUnitProvider() { }

        public virtual AstSourceUnit Create(string code, string fname, Renvilia.PHP.Syntax.LanguageFeatures features, Renvilia.PHP.Syntax.Lexer.LexicalStates initialState = Renvilia.PHP.Syntax.Lexer.LexicalStates.INITIAL)
        {
            return new AstSourceUnit(code, fname, features, initialState);
        }
    }
}
