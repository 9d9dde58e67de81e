/*
 * Joins the lines that follow a heredoc's closing marker when the heredoc belongs to an
 * assignment, by emitting one space for whitespace that contains a line feed; heredoc body tokens
 * pass through unchanged.
 */
using Renvilia.PHP.Formatter.Helpers;
using Renvilia.PHP.Formatter.Visitor;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;
using System.Linq;

namespace Renvilia.PHP.Formatter
{
    internal class HeredocCompacting : WrapperComposer
    {
        private bool _inHeredoc;

        public HeredocCompacting(IFormattingComposer composer, ITreeContext context, IWhiteSpaceService ws) : base(composer, context, ws)
        {
        }

        override public void ConsumeToken(Tokens token, string text, Span position)
        {
            if (token == Tokens.T_START_HEREDOC)
                _inHeredoc = true;

            if (token == Tokens.T_END_HEREDOC)
                _inHeredoc = false;

            // _inHeredoc is cleared at the end marker, so only tokens after it qualify. Whitespace
            // is kept as is while _startLine is set or when _lookbackText1 ends in a carriage
            // return.
            if (!_inHeredoc && Context.IsInHeredoc(out var heredoc)
                && heredoc.ContainingElement is IAssignmentEx
                && !_startLine && token.IsWhitespace() && text.Contains('\n')
                && !_lookbackText1.EndsWith("\r"))
            {
                base.ConsumeToken(Tokens.T_WHITESPACE, " ", Span.Invalid);
                return;
            }

            base.ConsumeToken(token, text, position);
        }
    }
}
