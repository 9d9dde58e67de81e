/*
 * Colors Twig template text in the editor. For each requested span it takes that span's tokens
 * from the buffer's TwigTokenCache, drops HTML tokens and maps every remaining token kind to one
 * of seven classification types looked up in the registry at construction. Keyword-like tokens are
 * checked against the names held by the buffer's TwigAstProvider and are colored as variables when
 * used as names. When that provider raises AstChanged, the whole current snapshot is reported as
 * changed, so the editor asks again for every span.
 */
namespace Renvilia.VisualStudio.Twig.Classifier
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Renvilia.PHP.Text;
    using Renvilia.Twig.Parser;
    using Renvilia.VisualStudio.Editor.Htmlx;
    using Renvilia.VisualStudio.Shell;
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
        /// <summary>
        /// These classification types are resolved once in the constructor, and
        /// TokenToClassification returns one of them per token. A new category needs a field, a
        /// registry lookup and a case.
        /// </summary>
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
            // The provider and token cache are fetched for this buffer and kept for the
            // classifier's lifetime: names are read from the first and tokens from the second.
            _ast = TwigAstProvider.GetProvider(_buffer);
            _tokens = TwigTokenCache.GetInstance(_buffer);

            _keyword = registry.GetClassificationType(Keyword);
            _comment = registry.GetClassificationType(Comment);
            _string = registry.GetClassificationType(String);
            _operator = registry.GetClassificationType(Operator);

            // optional:
            _delimiter = registry.GetClassificationType(Punctuation);
            // Unlike the other lookups this uses a literal registry name rather than a constant
            // below, reusing the type registered as "PHP - Variable" for Twig names and for
            // keywords used as names.
            _variable = registry.GetClassificationType("PHP - Variable");
            _number = registry.GetClassificationType(Number);

            // Subscribing ties refreshes to reparses. Without it, keyword-versus-name decisions
            // made from an older AST would stay on screen until the editor asked again on its own.
            _ast.AstChanged += _ast_AstChanged;
        }

        void _ast_AstChanged(object sender, EventArgs e)
        {
            // The span runs from 0 to the snapshot length, so a 500-character buffer reports [0,
            // 500) and every line is classified again, not just the edited part.
            GuardedOperations.RaiseEvent(this, ClassificationChanged,
                new ClassificationChangedEventArgs(
                    new SnapshotSpan(_buffer.CurrentSnapshot, new Microsoft.VisualStudio.Text.Span(0, _buffer.CurrentSnapshot.Length))));
        }

        /// <summary>
        /// Only keyword-like tokens use text and position, which feed the names lookup. Every other
        /// kind is decided by its token value alone.
        /// </summary>
        private IClassificationType TokenToClassification(TwigTokens token, string text, Renvilia.PHP.Text.Span position)
        {
            switch (token)
            {
                // operations
                case TwigEditorTokens.T_MINUS:
                case TwigEditorTokens.T_PLUS:
                case TwigEditorTokens.T_MODULUS:
                case TwigEditorTokens.T_ASTERISK:
                case TwigEditorTokens.T_DIVIDE:
                case TwigEditorTokens.T_GREATER:
                case TwigEditorTokens.T_ASSIGN:
                case TwigEditorTokens.T_LESS:
                case TwigEditorTokens.T_BIT_NOT:

                case TwigEditorTokens.T_POWER:
                case TwigEditorTokens.T_INT_DIVIDE:
                case TwigEditorTokens.T_MODULUS_ASSIGN:
                case TwigEditorTokens.T_MUL_ASSIGN:
                case TwigEditorTokens.T_MINUS_ASSIGN:
                case TwigEditorTokens.T_PLUS_ASSIGN:
                case TwigEditorTokens.T_CONCAT_ASSIGN:

                case TwigEditorTokens.T_REL_NOT_EQUAL2:
                case TwigEditorTokens.T_REL_NOT_EQUAL:
                case TwigEditorTokens.T_REL_EQUAL:
                case TwigEditorTokens.T_REL_SMALLER_OR_EQUAL:
                case TwigEditorTokens.T_REL_GREATER_OR_EQUAL:

                case TwigEditorTokens.T_LOG_AND:
                case TwigEditorTokens.T_LOG_OR:

                case TwigEditorTokens.T_NULL_COALESCING:
                case TwigEditorTokens.T_SPACESHIP:
                    return _operator;

                // keywords
                case TwigEditorTokens.T_AND:
                case TwigEditorTokens.T_OR:
                case TwigEditorTokens.T_XOR:
                case TwigEditorTokens.T_NOT:

                case TwigEditorTokens.T_AS:
                case TwigEditorTokens.T_IN:

                case TwigEditorTokens.T_EMBED:
                case TwigEditorTokens.T_ENDSPACELESS:
                case TwigEditorTokens.T_AUTOESCAPE:
                case TwigEditorTokens.T_ENDAUTOESCAPE:
                case TwigEditorTokens.T_FILTER:
                case TwigEditorTokens.T_ENDFILTER:
                case TwigEditorTokens.T_WITH:
                case TwigEditorTokens.T_ENDWITH:
                case TwigEditorTokens.T_SPACELESS:
                case TwigEditorTokens.T_OUT:
                case TwigEditorTokens.T_INCLUDE:
                case TwigEditorTokens.T_IMPORT:
                case TwigEditorTokens.T_ENDFOR:
                case TwigEditorTokens.T_FOR:
                case TwigEditorTokens.T_ENDIF:
                case TwigEditorTokens.T_ELSE:
                case TwigEditorTokens.T_IF:
                    // A keyword word used as a name at this spot, such as a variable called
                    // "filter", is found in the AST names table and colored as a variable. The PHP
                    // span is converted back to an editor span for that lookup.
                    if (_ast.Names.IsName(text, position.ToVsSpan()))
                        return _variable;
                    return _keyword;

                // delimiters
                case TwigTokens.T_COLON:
                case TwigEditorTokens.T_QUESTION_MARK:
                case TwigTokens.T_DOT:
                case TwigTokens.T_COMMA:
                case TwigEditorTokens.T_SEMI:
                case TwigEditorTokens.T_CLOSE_PARENTHESIS:
                case TwigEditorTokens.T_OPEN_BRACKET:
                case TwigEditorTokens.T_CLOSE_CURLY:
                case TwigEditorTokens.T_OPEN_PARENTHESIS:
                case TwigEditorTokens.T_CLOSE_BRACKET:
                case TwigEditorTokens.T_OPEN_CURLY:
                    return _delimiter;

                // strings
                case TwigEditorTokens.T_START_STRING:
                    return _string;
                case TwigEditorTokens.T_ENCAPSULATED_AND_WHITESPACE:
                case TwigEditorTokens.T_ES_COMPLETE_EXPANSION:
                case TwigEditorTokens.T_END_STRING:
                    return _string;

                // Whitespace, content and HTML tokens take the comment classification.
                case TwigEditorTokens.T_WHITESPACE:
                case TwigEditorTokens.T_CONTENT:
                case TwigEditorTokens.T_HTML:
                    return _comment;

                case TwigEditorTokens.T_NAME:
                    return _variable;
                case TwigEditorTokens.T_NUMBER:
                    return _number;
            }

            // Any token kind not listed above falls back to the punctuation classification instead
            // of going unclassified.
            return _delimiter;
        }

        #region Keywords

        /// <summary>
        /// These are the registry names used for the classification types resolved in the
        /// constructor.
        /// </summary>
        const string Keyword = "keyword";
        const string Comment = "comment";
        const string String = "string";
        const string Operator = "operator";
        const string Punctuation = "punctuation";
        const string Number = "number";

        #endregion

        #region IClassifier

        /// <summary>
        /// Raised by _ast_AstChanged each time the AST changes, always with a span over the whole
        /// buffer.
        /// </summary>
        public event EventHandler<ClassificationChangedEventArgs> ClassificationChanged;

        /// <summary>
        /// This method scans the given SnapshotSpan for potential matches for this classification.
        /// </summary>
        /// <param name="span">The span currently being classified</param>
        /// <returns>A list of ClassificationSpans that represent spans identified to be of this classification</returns>
        public IList<ClassificationSpan> GetClassificationSpans(SnapshotSpan span)
        {
            // Each cached token's Position serves directly as the editor span within the requested
            // snapshot. It is converted to a PHP span only to feed TokenToClassification. HTML
            // tokens are dropped here, so this classifier gives them no span.
            return _tokens.GetTokens(span)
                .Where(t => t.Token != TwigEditorTokens.T_HTML)
                .Select(t => new ClassificationSpan(
                    new SnapshotSpan(span.Snapshot, t.Position),
                    TokenToClassification(
                    t.Token, t.Text, t.Position.ToPhpSpan())))
                .ToArray();
        }

        #endregion
    }
}
