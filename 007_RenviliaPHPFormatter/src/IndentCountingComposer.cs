namespace Renvilia.PHP.Formatter
{
    using Renvilia.PHP.Formatter.Visitor;
    using Renvilia.PHP.Formatter.Helpers;
    using Renvilia.PHP.Formatter.Settings;
    using System;

    using Span = System.ReadOnlySpan<char>;

    /// <summary>
    /// Abstract wrapper composer that is maintaining state of visited tokens.
    /// </summary>
    internal abstract class IndentCountingComposer : WrapperComposer
    {
        /// <summary>
        /// Gets the last token column position.
        /// </summary>
        protected int Column { get; private set; } = 0;

        /// <summary>
        /// Gets the last token line position.
        /// </summary>
        protected int Line { get; private set; } = 0;

        /// <summary>
        /// Gets the source code settings.
        /// </summary>
        protected IFormatSettings Settings { get; }

        public IndentCountingComposer(IFormattingComposer composer, ITreeContext context, IFormatSettings settings, IWhiteSpaceService ws)
            : base(composer, context, ws)
        {
            Settings = settings ?? throw new ArgumentNullException(nameof(settings));
        }

        /// <summary>
        /// Evaluates the new column and line in the whitespace string.
        /// </summary>
        /// <param name="text">Whitespace text to evaluate.</param>
        /// <param name="line">Resulting line.</param>
        /// <param name="column">Resulting column.</param>
        protected void CountNextColumnAndLine(Span text, out int line, out int column)
        {
            line = Line;

            // Only '\n' is counted, so "\r\n" adds one line and a lone '\r' adds none.
            var newLines = text.Count('\n');
            if (newLines > 0)
            {
                // whitespace (usually) containing a new lines
                line += newLines;
                // After a line break, the column restarts at the width of the text after the last
                // '\n'. For "\n\n  " the line grows by 2 and the column is the width of the two
                // trailing spaces.
                column = Settings.CountLeadingWhitespaceSize(text.Slice(text.LastIndexOf('\n') + 1));
            }
            else
            {
                // standard indent
                column = Column + Settings.CountLeadingWhitespaceSize(text);
            }
        }

        /// <summary>
        /// Evaluates the new column and line caused by the token.
        /// </summary>
        public override void ConsumeToken(Syntax.Tokens token, string text, Text.Span position)
        {
            CountNextColumnAndLine(text.AsSpan(), out var line, out var column);

            // Line and Column are updated before the base call, so overrides that call this method
            // see the position after the token.
            Line = line;
            Column = column;

            base.ConsumeToken(token, text, position);
        }
    }
}
