namespace Renvilia.VisualStudio.Twig.Classifier
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Renvilia.PHP.Text;
    using Renvilia.Twig.Parser;
    using Renvilia.VisualStudio.Editor.Htmlx;
    using Renvilia.VisualStudio.Twig.Code;
    using Renvilia.VisualStudio.Twig.Common;
    using Microsoft.VisualStudio.Text;
    using Microsoft.VisualStudio.Text.Classification;

    /// <summary>
    /// Provides classification spans for twig tokens.
    /// It is colorizing syntax tokens.
    /// </summary>
    public class TwigClassifier : IClassifier
    {
        private readonly IClassificationType _keyword;
        private readonly IClassificationType _comment;
        private readonly IClassificationType _string;
        private readonly IClassificationType _delimiter;
        private readonly IClassificationType _variable;
        private readonly IClassificationType _number;
        private readonly IClassificationType _operator;

        /// <summary>
        /// Buffer from which we are providing classification information.
        /// </summary>
        private ITextBuffer _buffer;

        /// <summary>
        /// Cached reference to the AST file.
        /// </summary>
        private TwigAstProvider _ast;

        /// <summary>
        /// Cached reference to token assembler.
        /// </summary>
        private TwigTokenCache _tokens;

        /// <summary>
        /// Creates the classifier for the given buffer using the classification registry.
        /// </summary>
        public TwigClassifier(ITextBuffer buffer, IClassificationTypeRegistryService registry)
        {
            _buffer = buffer;
            _ast = TwigAstProvider.GetProvider(_buffer);
            _tokens = TwigTokenCache.GetInstance(_buffer);

            _keyword = registry.GetClassificationType(Keyword);
            _comment = registry.GetClassificationType(Comment);
            _string = registry.GetClassificationType(String);
            _operator = registry.GetClassificationType(Operator);

            // optional:
            _delimiter = registry.GetClassificationType(Punctuation);
            // This is a PHP classification name rather than a Twig one, so names are coloured like
            // PHP variables.
            _variable = registry.GetClassificationType("PHP - Variable");
            _number = registry.GetClassificationType(Number);

            // The AST changes as the document is parsed, so each change reclassifies the whole
            // current snapshot.
            _ast.AstChanged += _ast_AstChanged;
        }

        void _ast_AstChanged(object sender, EventArgs e)
        {
            // The changed span always covers the entire buffer, from 0 to its length, because name
            // resolution can shift anywhere.
            GuardedOperations.RaiseEvent(this, ClassificationChanged,
                new ClassificationChangedEventArgs(
                    new SnapshotSpan(_buffer.CurrentSnapshot, new Microsoft.VisualStudio.Text.Span(0, _buffer.CurrentSnapshot.Length))));
        }

        private IClassificationType TokenToClassification(TwigTokens token, string text, Renvilia.PHP.Text.Span position)
        {
            switch (token)
            {
                // operations
                case TwigTokens.T_MINUS:
                case TwigTokens.T_PLUS:
                case TwigTokens.T_MODULUS:
                case TwigTokens.T_ASTERISK:
                case TwigTokens.T_DIVIDE:
                case TwigTokens.T_GREATER:
                case TwigTokens.T_ASSIGN:
                case TwigTokens.T_LESS:
                case TwigTokens.T_BIT_NOT:

                case TwigTokens.T_POWER:
                case TwigTokens.T_INT_DIVIDE:
                case TwigTokens.T_MODULUS_ASSIGN:
                case TwigTokens.T_MUL_ASSIGN:
                case TwigTokens.T_MINUS_ASSIGN:
                case TwigTokens.T_PLUS_ASSIGN:
                case TwigTokens.T_CONCAT_ASSIGN:

                case TwigTokens.T_REL_NOT_EQUAL2:
                case TwigTokens.T_REL_NOT_EQUAL:
                case TwigTokens.T_REL_EQUAL:
                case TwigTokens.T_REL_SMALLER_OR_EQUAL:
                case TwigTokens.T_REL_GREATER_OR_EQUAL:

                case TwigTokens.T_LOG_AND:
                case TwigTokens.T_LOG_OR:

                case TwigTokens.T_NULL_COALESCING:
                case TwigTokens.T_SPACESHIP:
                    return _operator;

                // keywords
                case TwigTokens.T_AND:
                case TwigTokens.T_OR:
                case TwigTokens.T_XOR:
                case TwigTokens.T_NOT:

                case TwigTokens.T_AS:
                case TwigTokens.T_IN:

                case TwigTokens.T_EMBED:
                case TwigTokens.T_ENDSPACELESS:
                case TwigTokens.T_AUTOESCAPE:
                case TwigTokens.T_ENDAUTOESCAPE:
                case TwigTokens.T_FILTER:
                case TwigTokens.T_ENDFILTER:
                case TwigTokens.T_WITH:
                case TwigTokens.T_ENDWITH:
                case TwigTokens.T_SPACELESS:
                case TwigTokens.T_OUT:
                case TwigTokens.T_INCLUDE:
                case TwigTokens.T_IMPORT:
                case TwigTokens.T_ENDFOR:
                case TwigTokens.T_FOR:
                case TwigTokens.T_ENDIF:
                case TwigTokens.T_ELSE:
                case TwigTokens.T_IF:
                    // A keyword token used where the AST records a name, such as a variable called
                    // "for", is coloured as a variable.
                    if (_ast.Names.IsName(text, position.ToVsSpan()))
                        return _variable;
                    return _keyword;

                // delimiters
                case TwigTokens.T_COLON:
                case TwigTokens.T_QUESTION_MARK:
                case TwigTokens.T_DOT:
                case TwigTokens.T_COMMA:
                case TwigTokens.T_SEMI:
                case TwigTokens.T_CLOSE_PARENTHESIS:
                case TwigTokens.T_OPEN_BRACKET:
                case TwigTokens.T_CLOSE_CURLY:
                case TwigTokens.T_OPEN_PARENTHESIS:
                case TwigTokens.T_CLOSE_BRACKET:
                case TwigTokens.T_OPEN_CURLY:
                    return _delimiter;

                // strings
                case TwigTokens.T_START_STRING:
                    return _string;
                case TwigTokens.T_ENCAPSULATED_AND_WHITESPACE:
                case TwigTokens.T_ES_COMPLETE_EXPANSION:
                case TwigTokens.T_END_STRING:
                    return _string;

                // Whitespace, content and HTML tokens get comment colouring. T_HTML tokens never
                // reach this method because GetClassificationSpans filters them out.
                case TwigTokens.T_WHITESPACE:
                case TwigTokens.T_CONTENT:
                case TwigTokens.T_HTML:
                    return _comment;

                case TwigTokens.T_NAME:
                    return _variable;
                case TwigTokens.T_NUMBER:
                    return _number;
            }

            // Any token not listed, including unknown ones, is coloured as a delimiter.
            return _delimiter;
        }

        #region Keywords

        const string Keyword = "keyword";
        const string Comment = "comment";
        const string String = "string";
        const string Operator = "operator";
        const string Punctuation = "punctuation";
        const string Number = "number";

        #endregion

        #region IClassifier

        public event EventHandler<ClassificationChangedEventArgs> ClassificationChanged;

        /// <summary>
        /// This method scans the given SnapshotSpan for potential matches for this classification.
        /// </summary>
        /// <param name="span">The span currently being classified</param>
        /// <returns>A list of ClassificationSpans that represent spans identified to be of this classification</returns>
        public IList<ClassificationSpan> GetClassificationSpans(SnapshotSpan span)
        {
            // HTML tokens are left unclassified so that the HTML classifier's colouring shows
            // through.
            return _tokens.GetTokens(span)
                .Where(t => t.Token != TwigTokens.T_HTML)
                .Select(t => new ClassificationSpan(
                    new SnapshotSpan(span.Snapshot, t.Position),
                    TokenToClassification(
                    t.Token, t.Text, t.Position.ToPhpSpan())))
                .ToArray();
        }

        #endregion
    }
}
