/*
 * Holds back each whitespace token and writes it just before the next non-whitespace token, so a
 * pending gap can still be replaced. When the first scope entry is a multiline arrow function, the
 * `=>` gets a newline in front of it and a single space after it, in place of the source
 * whitespace.
 */
using Renvilia.PHP.Formatter.Helpers;
using Renvilia.PHP.Formatter.Visitor;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;
using System.Linq;

namespace Renvilia.PHP.Formatter
{
    internal class ArrowCompacting : WrapperComposer
    {
        private bool _afterDoubleArrow;

        private string _whitespace = string.Empty;
        private Span _whitespacePosition = Span.Invalid;

        public ArrowCompacting(IFormattingComposer composer, ITreeContext context, IWhiteSpaceService ws) : base(composer, context, ws)
        {
        }

        override public void ConsumeToken(Tokens token, string text, Span position)
        {
            // Null unless the first scope entry is a DummyDeclHeader whose declaration is an
            // ArrowFunctionExpr.
            var lambda = (this.Context.Scope.FirstOrDefault() as DummyDeclHeader)?.Decl as ArrowFunctionExpr;

            if (token.IsWhitespace())
            {
                if (_afterDoubleArrow)
                {
                    // The first whitespace after `=>` becomes one space whatever its text, and the
                    // flag stays set until such a whitespace token arrives.
                    base.ConsumeToken(Tokens.T_WHITESPACE, " ", Span.Invalid);
                    _afterDoubleArrow = false;
                }
                else
                {
                    // Only the latest pending whitespace is kept, so a second consecutive
                    // whitespace token overwrites the first.
                    _whitespace = text;
                    _whitespacePosition = position;
                }
            }
            else
            {
                if (lambda != null && lambda.IsMultiline(Context) && token == Tokens.T_DOUBLE_ARROW)
                {
                    base.ConsumeToken(Tokens.T_WHITESPACE, NewLine);
                    base.ConsumeToken(token, text, position);
                    // Whitespace pending before `=>` is discarded, because the newline takes its
                    // place.
                    _whitespace = string.Empty;
                    _afterDoubleArrow = true;
                }
                else
                {
                    PrintWhitespace();
                    base.ConsumeToken(token, text, position);
                }
            }
        }

        private void PrintWhitespace()
        {
            if (!string.IsNullOrEmpty(_whitespace))
            {
                base.ConsumeToken(Tokens.T_WHITESPACE, _whitespace, _whitespacePosition);
                _whitespace = string.Empty;
            }
        }
    }
}
