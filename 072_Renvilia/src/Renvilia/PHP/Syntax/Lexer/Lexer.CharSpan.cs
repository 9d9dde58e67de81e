using Renvilia.PHP.Text;

namespace Renvilia.PHP.Syntax
{
    partial class Lexer
    {
        /// <summary>
        /// The text of the last token, as a span of the source.
        /// </summary>
        public CharSpan GetTokenSpan() => new CharSpan(_source, _tokenStart, _tokenEnd - _tokenStart);
    }
}
