namespace Renvilia.PHP.Formatter
{
    using Renvilia.PHP.Syntax;
    using Renvilia.PHP.Syntax.Ast;
    using Renvilia.PHP.Text;
    using Renvilia.PHP.Formatter.Visitor;
    using Renvilia.PHP.Formatter.Helpers;

    /// <summary>
    /// Abstract wrapper for composers that are only maintaining state.
    /// </summary>
    internal abstract class WrapperComposer : IFormattingComposer, ITokenComposer
    {
        /// <summary>
        /// Gets the lookback token.
        /// </summary>
        protected Renvilia.PHP.Syntax.Tokens _lookbackToken1;

        /// <summary>
        /// Gets the lookback text.
        /// </summary>
        protected string _lookbackText1 = string.Empty;

        /// <summary>
        /// Whether this line is empty from start, without any other token.
        /// <code>
        /// SomeToken // startLine = <c>false</c>
        ///   HereOneLine // startLine = <c>true</c>
        /// </code>
        /// </summary>
        protected bool _startLine = true;

        /// <summary>
        /// The current visitor tree context.
        /// </summary>
        protected ITreeContext Context { get; }

        /// <summary>
        /// Gets the wrapped composer.
        /// </summary>
        protected virtual IFormattingComposer Composer { get; }
        
        /// <summary>
        /// Gets the whitespace service.
        /// </summary>
        protected IWhiteSpaceService WS { get; }

        /// <summary>
        /// Gets the new line string.
        /// </summary>
        protected string NewLine => WS.NewLineString;

        /// <summary>
        /// These members forward to the wrapped composer, so the wrapper reports the same source
        /// text as the composer it wraps.
        /// </summary>
        string IFormattingComposer.GetSourceCode() => Composer.GetSourceCode();
        int IFormattingComposer.SourceCodeLength => Composer.SourceCodeLength;
        Span IFormattingComposer.SourceCodeSpan => Composer.SourceCodeSpan;

        /// <summary>
        /// Initializes the wrapper with the wrapper composer.
        /// </summary>
        /// <param name="composer">Wrapped composer.</param>
        /// <param name="context">The visitor context.</param>
        /// <param name="ws">Whitespace service.</param>
        public WrapperComposer(IFormattingComposer composer, ITreeContext context, IWhiteSpaceService ws)
        {
            Composer = composer;
            Context = context;
            WS = ws;
        }

        /// <summary>
        /// Common update of state.
        /// </summary>
        public virtual void ConsumeToken(Renvilia.PHP.Syntax.Tokens token, string text, Span position) => ConsumeTokenCore(token, text, position);

        /// <summary>
        /// Passes a token that has no source position (one this composer adds) on, with the common update of state.
        /// </summary>
        protected void ConsumeToken(Renvilia.PHP.Syntax.Tokens token, string text) => ConsumeTokenCore(token, text, Span.Invalid);

        void ConsumeTokenCore(Renvilia.PHP.Syntax.Tokens token, string text, Span position)
        {
            // The lookback fields are assigned before the wrapped composer is called, so code
            // running after this call reads the token just consumed, not the previous one.
            Composer.ConsumeToken(_lookbackToken1 = token, _lookbackText1 = text, position);

            // An end-of-line token starts a fresh line, so the flag resets to true.
            if (token.IsEndLine(text))
            {
                _startLine = true;
            }
            else
            {
                // Once a non-whitespace token appears, the flag stays false until the next
                // end-of-line token.
                _startLine &= token.IsWhitespace();
            }
        }

        /// <summary>
        /// True only when the node itself is of type T and its span contains the position.
        /// Ancestors are not checked.
        /// </summary>
        protected bool IsIn<T>(IAstNode node, Span position) where T : LangElement
            => node is T t && t.Span.Contains(position);

        /// <summary>
        /// A parenthesised expression counts only when it belongs to an exit or include expression.
        /// Any other parentheses are not call-like here.
        /// </summary>
        public bool IsInCallLike(IAstNode node, Span position)
            => IsIn<DeclareStmt>(node, position) ||
            (IsIn<EncapsedExpression.ParenthesisExpression>(node, position) && ((EncapsedExpression.ParenthesisExpression)node).ContainingElement is ExitEx or IncludingEx) ||
            IsIn<ExitEx>(node, position) || IsIn<IssetEx>(node, position) || IsIn<UnsetStmt>(node, position) ||
            IsIn<EmptyEx>(node, position) || IsIn<FunctionCall>(node, position);
    }
}
