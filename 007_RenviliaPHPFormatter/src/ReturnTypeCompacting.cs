/*
 * Collapses line breaks between a function declaration's closing parenthesis and its `{` or `;`
 * into single spaces, using two flags that are raised at the `)` and dropped at `{` or `;`.
 */
using Renvilia.PHP.Formatter.Helpers;
using Renvilia.PHP.Formatter.Settings;
using Renvilia.PHP.Formatter.Visitor;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;
using System.Linq;

namespace Renvilia.PHP.Formatter
{
    internal class ReturnTypeCompacting : WrapperComposer
    {
        private readonly IFormatSettings _settings;
        private bool _beforeBrace;
        private bool _compactLBrace;

        public ReturnTypeCompacting(IFormattingComposer composer, ITreeContext context, IFormatSettings settings, IWhiteSpaceService ws) : base(composer, context, ws)
        {
            _settings = settings;
        }

        override public void ConsumeToken(Tokens token, string text, Span position)
        {
            _beforeBrace = _beforeBrace
                || Context.IsAtFunctionDeclHeaderBounds() && token == Tokens.T_RPAREN;

            // The `)` that raised the flag also passes this check, so the flag holds from that
            // token until `{` or `;`.
            _beforeBrace = _beforeBrace
                && token != Tokens.T_LBRACE
                && token != Tokens.SEMI;

            // When the setting is on and the `)` opens a line, _compactLBrace keeps compacting
            // even after the context leaves the header bounds, while _beforeBrace only applies at
            // those bounds.
            if (_settings.GetSettingValue<bool>(KnownSettings.DeclKeepRightParenAndOpenBraceOnOneLine) && _beforeBrace && token == Tokens.T_RPAREN && _startLine)
                _compactLBrace = true;

            _compactLBrace = _compactLBrace
                && token != Tokens.T_LBRACE
                && token != Tokens.SEMI;

            if ((Context.IsAtFunctionDeclHeaderBounds() && _beforeBrace || _compactLBrace)
                && !_startLine && token.IsWhitespace() && text.Contains('\n'))
            {
                base.ConsumeToken(Tokens.T_WHITESPACE, " ", Span.Invalid);
                return;
            }

            base.ConsumeToken(token, text, position);
        }
    }
}
