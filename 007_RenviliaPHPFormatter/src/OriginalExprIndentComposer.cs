using Renvilia.PHP.Formatter.Helpers;
using Renvilia.PHP.Formatter.Settings;
using Renvilia.PHP.Formatter.Visitor;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Text;
using System;

namespace Renvilia.PHP.Formatter
{
    /// <summary>
    /// Indents multiline expressions based on the the original indentation of the expression.
    /// <para/>
    /// E.g. if a expression has a certrain indentation and is wrapped into a new line, it will use the current indentation as a base.
    /// </summary>
    internal class OriginalExprIndentComposer : ExprIndentComposer
    {
        private IFormatSettings _settings;

        public OriginalExprIndentComposer(IFormattingComposer composer, ITreeContext context, IFormatSettings settings, IWhiteSpaceService ws) :
            base(composer, context, settings, ws)
        {
            _settings = settings;
        }

        protected override void IndentExprLine(Tokens token, Span header, Span position)
        {
            // Both spans are converted to line and column so the original layout of the source
            // decides the indent.
            TextUtils.GetLineColumnFromPosition(Context.LineBreaks, header.Start, out var headerLineIndex, out var headerColumnIndex);
            TextUtils.GetLineColumnFromPosition(Context.LineBreaks, position.Start, out var positionLineIndex, out var positionColumnIndex);

            // A line that shares its header's line needs no indent of its own.
            if (headerLineIndex != positionLineIndex)
            {
                // Add indents based on the column position relative to the header
                PrintIndent(WS.GetIndentationString(0, Math.Max(0, positionColumnIndex - headerColumnIndex)));
            }
        }
    }
}
