/*
 * Contract for a Smarty tokenizer: start on text at a position, then pull each token with its span
 * and text.
 */
using Lexer = Renvilia.VisualStudio.Editor.Htmlx.Smarty.Generated.SmartyLexer;

namespace Renvilia.VisualStudio.Editor.Htmlx.Smarty
{
    public interface ISmartyLexer
    {
        void Start(string text, int pos);
        SmartyTokens GetNextToken();
        PHP.Text.Span GetTokenPosition();
        string GetTokenText();
    }
}
