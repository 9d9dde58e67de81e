/*
 * Indents continuation lines of a multi-line expression and leaves the line where the expression
 * starts untouched.
 */
using Renvilia.PHP.CodeSense.Parser;
using Renvilia.PHP.Formatter.Settings;
using Renvilia.PHP.Formatter.Visitor;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;

namespace Renvilia.PHP.Formatter
{
    internal class NewSingleExprIndentComposer : ExprIndentComposer
    {
        readonly TokensBuffer _tokensBuffer;

        public NewSingleExprIndentComposer(IFormattingComposer composer,
            ITreeContext context, IFormatSettings settings,
            IWhiteSpaceService ws, ISourceTokenProvider tokens)
            : base(composer, context, settings, ws)
        {
            // The provider must be a TokensBuffer; any other implementation makes this cast throw
            // when the composer is built.
            _tokensBuffer = (TokensBuffer)tokens;
        }

        protected override void IndentExprLine(Tokens token, Span header, Span position)
        {
            // we don't need indented of the line containing the first expression in the sequence of the same operators.
            // We indent only the lines contating expressions after the first operator.
            var start = this.GetLineFromPosition(header.Start);
            var pos = this.GetLineFromPosition(position.Start);
            if (start != pos)
            {
                // The analyzer measures the depth from the expression start to this position. One
                // level is then dropped inside a match expression and one inside a trait use with
                // an adaptation block, so level 1 inside a match becomes 0 and nothing is printed.
                var lineIndent = new PhpExpressionIndentAnalyzer(_tokensBuffer, header.Start);
                var level = lineIndent.GetIndentOnPos(this.GetLineFromPosition, position.Start);
                if (Context.IsIn<MatchEx>())
                    level--;

                if (Context.IsIn<TraitsUse>(tu => tu.TraitAdaptationBlock != null))
                    level--;
                if (level > 0)
                    this.PrintIndent(WS.GetIndentationString(level, 0));
            }
        }
    }
}
