using Renvilia.PHP.Formatter.Helpers;
using Renvilia.PHP.Formatter.Visitor;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;

namespace Renvilia.PHP.Formatter
{
    /// <summary>
    /// Inserts new line after some tokens
    /// </summary>
    internal class ControlflowNewLineComposer : WrapperComposer
    {
        /// <summary>
        /// Set by an open tag and cleared at the next line start, so an end keyword right after an
        /// open tag on the same line gets no break.
        /// </summary>
        private bool _wasOpenTag;

        public ControlflowNewLineComposer(IFormattingComposer composer, ITreeContext context, IWhiteSpaceService ws) : base(composer, context, ws)
        {
        }

        override public void ConsumeToken(Tokens token, string text, Span position)
        {
            if (_startLine)
                _wasOpenTag = false;

            if (token == Tokens.T_OPEN_TAG)
                _wasOpenTag = true;

            // A break is only inserted when the output is not already at the start of a line,
            // which avoids doubled empty lines.
            if (!_startLine && !_wasOpenTag)
            {
                //We surely want to have newline before any `END` token
                if (token.IsEndControlStatement())
                {
                    //If we are not in either `if..else.(else if skips this).end` or `while.end` blocks, do not allow NewLine.
                    //When we are in `if..else.(else if skips this).end` or `while.end` and we get `END` token, add NewLine
                    //This helps distinguish between cases of usage of `END`, it could be `for..{`.end`} or `if..else.(else if skips this).end`
                    if (Context.IsInColonBlock())
                        base.ConsumeToken(Tokens.T_WHITESPACE, NewLine);
                }
            }

            base.ConsumeToken(token, text, position);
        }
    }
}
