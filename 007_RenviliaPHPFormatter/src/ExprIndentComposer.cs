using System;
using System.Linq;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Text;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Formatter;
using Renvilia.PHP.ControlFlow.Collections;
using Renvilia.PHP.Formatter.Visitor;
using Renvilia.PHP.Formatter.Settings;

namespace Renvilia.PHP.Formatter
{
    /// <summary>
    /// Makes further tokens be indented if current line is not wrapped.
    /// E.g. expression is split into two lines.
    /// </summary>
    internal abstract class ExprIndentComposer : IndentCountingComposer
    {
        #region Fields and Properties

        /// <summary>
        /// Positions of already printed line breaks.
        /// </summary>
        private ValueList<Span> _linespans;

        

        #endregion

        #region Construction

        public ExprIndentComposer(IFormattingComposer composer, ITreeContext context, IFormatSettings settings, IWhiteSpaceService ws)
            : base(composer, context, settings, ws)
        {

        }

        #endregion

        #region ITokenComposer Members

        public override void ConsumeToken(Tokens token, string text, Span position)
        {
            // Line spans are extended before and after forwarding, so both the start and end of
            // each token are recorded on its printed line.
            if (position.IsValid)
                this.ExpandLines(this.Line, position.Start);

            if (_startLine)
            {
                Span header;

                // The first kind that matches decides the header, so the order of these checks
                // matters.
                if (this.Context.IsInStmt<ExpressionStmt>(out header) ||
                    this.Context.IsInStmt<TraitsUse>(out header) ||
                    this.Context.IsInStmt<FieldDecl>(out header) ||
                    this.Context.IsInStmt<ConstDeclList>(out header) ||
                    this.Context.IsInStmt<GlobalConstDeclList>(out header) ||
                    this.Context.IsInStmt<ClassConstantDecl>(out header) ||
                    this.Context.IsInStmt<JumpStmt>(out header) ||
                    this.Context.IsInStmt<EchoStmt>(out header) ||
                    this.Context.IsInStmt<UnsetStmt>(out header) ||
                    this.Context.IsInStmntHeader(position, out header) ||
                    this.Context.IsInFunctionDeclHeader(out header) ||
                    this.Context.IsInTypeDeclHeader(out header) ||
                    this.Context.IsInMethodDeclHeader(out header) ||
                    this.Context.IsInAttributeGroup(out header)
                    )
                {
                    // Only tokens starting a line inside the header, i.e. continuation lines of a
                    // wrapped expression or header, are indented.
                    if (header.Contains(position))
                    {
                        IndentExprLine(token, header, position);
                    }
                }
            }

            base.ConsumeToken(token, text, position);

            if (position.IsValid)
                this.ExpandLines(this.Line, position.End);
        }

        /// <summary>
        /// Action performed when indentation was needed.
        /// </summary>
        /// <param name="header">Header span.</param>
        protected abstract void IndentExprLine(Tokens token, Span header, Span position);

        #endregion

        #region Helpers

        /// <summary>
        /// Gets line based on position.
        /// </summary>
        protected int GetLineFromPosition(int position)
        {
            var list = _linespans.AsSpan();
            // Searches backwards for the last line starting at or before position. If none is
            // found, including when no lines are recorded yet, it falls back to the source line
            // breaks.
            for (int i = list.Length - 1; i >= 0; --i)
            {
                var startpos = list[i].Start;
                if (position >= startpos)
                {
                    return i;
                }
            }

            // based on linebreaks
            return TextUtils.GetLineFromPosition(Context.LineBreaks, position);
        }

        /// <summary>
        /// Expands spans that represent line breaks to include given position.
        /// </summary>
        private void ExpandLines(int line, int position)
        {
            // create new lines if needed
            var lastline = _linespans.LastOrDefault();
            // Adds empty spans until line exists. Each new one starts one past the previous end,
            // e.g. after a span ending at 20 the next starts at 21.
            while (line >= _linespans.Count)
            {
                _linespans.Add(lastline = new Span(lastline.End + 1, 0)); // +1 to take whitespace between
            }

            // expand to position
            if (line == _linespans.Count - 1 && line >= 0)
            {
                // expand current lastline to position
                _linespans[line] = Span.FromBounds(Math.Min(lastline.Start, position), Math.Max(lastline.End, position));
            }
        }

        /// <summary>
        /// Prints indentation with given <paramref name="indent"/> string.
        /// </summary>
        protected void PrintIndent(string indent)
        {
            // A null or empty indent produces no token.
            if (!string.IsNullOrEmpty(indent))
            {
                base.ConsumeToken(
                    Tokens.T_WHITESPACE,
                    indent,
                    Span.Invalid);
            }
        }

        #endregion
    }
}
