/*
 * Keeps the interface list of a type declaration header, and the `use` list of a closure header,
 * on one line. It does this by turning each whitespace token that contains a line feed into a
 * single space.
 */
using Renvilia.PHP.Formatter.Helpers;
using Renvilia.PHP.Formatter.Visitor;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;
using System.Linq;

namespace Renvilia.PHP.Formatter
{
    internal class HeadersCompactingComposer : WrapperComposer
    {
        private bool _beforeImplements;

        public HeadersCompactingComposer(IFormattingComposer composer, ITreeContext context, IWhiteSpaceService ws) : base(composer, context, ws)
        {
        }

        override public void ConsumeToken(Tokens token, string text, Span position)
        {
            // Since && binds tighter than ||, the flag turns on at `implements` inside a type
            // header or at `use` inside a closure. It then persists across tokens and resets at
            // `{`, `extends`, `:` or `;`.
            _beforeImplements = (_beforeImplements || Context.IsInTypeDeclHeader(out _)
                && token == (Tokens.T_IMPLEMENTS)
                || Context.IsIn<LambdaFunctionExpr>()
                && token == Tokens.T_USE)
                && token != Tokens.T_LBRACE
                && token != Tokens.T_EXTENDS
                && token != Tokens.T_COLON
                && token != Tokens.SEMI;

            if (_beforeImplements
                && !_startLine
                && token.IsWhitespace() && text.Contains('\n')
                && (Context.IsInTypeDeclHeader(out _) || Context.IsInLambdaFunctionHeader()))
            {
                base.ConsumeToken(Tokens.T_WHITESPACE, " ", Span.Invalid);
                return;
            }

            base.ConsumeToken(token, text, position);
        }
    }
}
