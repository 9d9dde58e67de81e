/*
 * Scans text from a position, yielding each token's kind, span and text.
 */
using Renvilia.PHP.Text;

namespace Renvilia.PHP.Smarty
{
    public interface ISmartyLexer
    {
        void Start(string text, int pos);

        SmartyTokens GetNextToken();

        Span GetTokenPosition();

        string GetTokenText();
    }
}
