/*
 * Merges each run of consecutive tokens of one configured kind into a single token: it joins their
 * text and combines their spans. The merged token is passed on when a token of any other kind
 * arrives, just before that token.
 */
using System;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;
using Renvilia.PHP.Formatter;
using Renvilia.PHP.Formatter.Visitor;

namespace Renvilia.PHP.Formatter
{
    internal class TokenCompactingComposer : WrapperComposer
    {
        #region Implementation

        /// <summary>
        /// The only token kind that gets merged.
        /// </summary>
        private readonly Tokens _token;

        /// <summary>
        /// Buffered text and combined span of the current run. They are empty and Invalid when
        /// nothing is pending.
        /// </summary>
        private string _whitespace = string.Empty;
        private Span _span = Span.Invalid;

        public TokenCompactingComposer(IFormattingComposer composer, ITreeContext context, Tokens token, IWhiteSpaceService ws)
            : base(composer, context, ws)
        {
            _token = token;
        }

        public override void ConsumeToken(Tokens token, string text, Span position)
        {
            if (token == _token)
            {
                _whitespace += text;
                // The first token of a run sets the span, and each later one widens it.
                _span = _span.IsValid
                    ? Span.Combine(_span, position)
                    : position;
            }
            else
            {
                // The run is flushed before the unrelated token so the original order is kept, and
                // then the buffer is reset.
                this.PrintToken();
                _whitespace = string.Empty;
                _span = Span.Invalid;
                base.ConsumeToken(token, text, position);
            }
        }

        private void PrintToken()
        {
            // Nothing is emitted for an empty run. This also skips matching tokens whose text was
            // empty.
            if (_whitespace.Length > 0)
            {
                base.ConsumeToken(_token, _whitespace, _span);
            }
        }

        #endregion
    }
}
