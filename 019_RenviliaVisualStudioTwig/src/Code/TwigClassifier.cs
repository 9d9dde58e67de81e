/*
 * Classifies Twig text for the Visual Studio editor. For a requested snapshot span it finds the
 * Twig artifacts that overlap the span, maps every token of those artifacts to a classification
 * type, and moves each token's position into the requested snapshot. Classification types are
 * looked up once, when the classifier is constructed. Tokens that are Twig tag words are shown as
 * variables when the AST provider's name table lists them at that position. Each AstChanged from
 * the provider raises ClassificationChanged for the whole buffer, so the editor asks again for
 * spans.
 */
using Renvilia.VisualStudio.Twig.Common;
using Renvilia.Web.DefaultEditor.Classification;
using Microsoft.WebTools.Languages.Html.Artifacts;
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.WebTools.Languages.Shared.Text;

namespace Renvilia.VisualStudio.Twig.Code
{
    public class TwigClassifier : IClassifier
    {
        /// <summary>
        /// Called again on every GetClassificationSpans request, so the artifacts always reflect
        /// the view's current state. A null result yields no spans.
        /// </summary>
        Func<ArtifactCollection> _artifactsGetter;
        /// <summary>
        /// Provider for this buffer. Its Names decide whether a tag word is a variable, and its
        /// AstChanged event drives ClassificationChanged.
        /// </summary>
        TwigAstProvider _ast;
        ITextBuffer/*!*/_buffer;

        /// <summary>
        /// These are names of standard classification types, resolved through the registry in the
        /// constructor.
        /// </summary>
        private const string Keyword = "keyword";
        private const string Comment = "comment";
        private const string String = "string";
        private const string Operator = "operator";
        private const string Punctuation = "punctuation";
        private const string Number = "number";

        readonly IClassificationType/*!*/_keyword;
        readonly IClassificationType/*!*/_comment;
        readonly IClassificationType/*!*/_string;
        /// <summary>
        /// Holds the punctuation type, which is also the fallback for any token the switch does not
        /// list.
        /// </summary>
        readonly IClassificationType/*!*/_delimiter;
        /// <summary>
        /// Resolved under the PHP variable classification name, so Twig names are styled the same
        /// way as PHP variables.
        /// </summary>
        readonly IClassificationType/*!*/_variable;
        readonly IClassificationType/*!*/_number;
        readonly IClassificationType/*!*/_operator;

        public event EventHandler<ClassificationChangedEventArgs> ClassificationChanged;

        /// <summary>
        /// Classifier initialization.
        /// </summary>
        /// <param name="artifactsGetter">Function to get view's artifacts.</param>
        /// <param name="buffer">View's buffer.</param>
        /// <param name="registry">Registry to which to register the new classifier.</param>
        public TwigClassifier(Func<ArtifactCollection> artifactsGetter, ITextBuffer buffer, IClassificationTypeRegistryService registry)
        {
            _artifactsGetter = artifactsGetter;
            _buffer = buffer;

            _keyword = registry.GetClassificationType(Keyword);
            _comment = registry.GetClassificationType(Comment);
            _string = registry.GetClassificationType(String);
            _operator = registry.GetClassificationType(Operator);
            _delimiter = registry.GetClassificationType(Punctuation);
            _variable = registry.GetClassificationType("PHP - Variable");
            _number = registry.GetClassificationType(Number);

            // Hook-up AstChanged event
            _ast = TwigAstProvider.GetProvider(buffer);
            _ast.AstChanged += (a, b) =>
            {
                // Raises the event for the whole current snapshot, because the changed range is
                // not known. Nothing is raised if no one has subscribed to ClassificationChanged.
                this.ClassificationChanged?.Invoke(this, new ClassificationChangedEventArgs(new SnapshotSpan(_buffer.CurrentSnapshot, new Span(0, _buffer.CurrentSnapshot.Length))));

            };
        }

        /// <summary>
        /// Map a token to a classification.
        /// </summary>
        /// <param name="token">Token.</param>
        /// <param name="text">Token's text.</param>
        /// <param name="position">Token's position.</param>
        /// <returns>Classification type.</returns>
        IClassificationType TokenToClassification(Renvilia.Twig.Parser.TwigTokens token, string text, Renvilia.PHP.Text.Span position)
        {
            // The switch groups tokens by the visual category they are drawn in. Only the tag-word
            // group depends on anything beyond the token kind.
            switch (token)
            {
                case Renvilia.Twig.Parser.TwigTokens.T_AND_AND:
                case Renvilia.Twig.Parser.TwigTokens.T_AND:
                case Renvilia.Twig.Parser.TwigTokens.T_OR_OR:
                case Renvilia.Twig.Parser.TwigTokens.T_PIPE:
                case Renvilia.Twig.Parser.TwigTokens.T_MUL:
                case Renvilia.Twig.Parser.TwigTokens.T_PLUS:
                case Renvilia.Twig.Parser.TwigTokens.T_MINUS:
                case Renvilia.Twig.Parser.TwigTokens.T_MOD:
                case Renvilia.Twig.Parser.TwigTokens.T_DIV:
                case Renvilia.Twig.Parser.TwigTokens.T_EQ_EQ_EQ:
                case Renvilia.Twig.Parser.TwigTokens.T_EQ:
                case Renvilia.Twig.Parser.TwigTokens.T_NEQ_EQ_EQ:
                case Renvilia.Twig.Parser.TwigTokens.T_NEQ:
                case Renvilia.Twig.Parser.TwigTokens.T_GT_EQ:
                case Renvilia.Twig.Parser.TwigTokens.T_GT:
                case Renvilia.Twig.Parser.TwigTokens.T_LT_EQ:
                case Renvilia.Twig.Parser.TwigTokens.T_LT:
                case Renvilia.Twig.Parser.TwigTokens.T_NOT:
                case Renvilia.Twig.Parser.TwigTokens.T_TILDE:
                case Renvilia.Twig.Parser.TwigTokens.T_SLPIT:
                case Renvilia.Twig.Parser.TwigTokens.T_SRPIT:
                case Renvilia.Twig.Parser.TwigTokens.T_NULLABLE:
                case Renvilia.Twig.Parser.TwigTokens.T_XOR:
                case Renvilia.Twig.Parser.TwigTokens.T_BOOL_OR:
                case Renvilia.Twig.Parser.TwigTokens.T_APOSTR:
                case Renvilia.Twig.Parser.TwigTokens.T_QUOT:
                case Renvilia.Twig.Parser.TwigTokens.T_SEM_QUOT:
                case Renvilia.Twig.Parser.TwigTokens.T_AT:
                case Renvilia.Twig.Parser.TwigTokens.T_DOT_DOT:
                case Renvilia.Twig.Parser.TwigTokens.T_COLON:
                case Renvilia.Twig.Parser.TwigTokens.T_DOT:
                    // Besides arithmetic and comparison tokens, this group also takes the quote
                    // characters, the @ sign, colons and dots.
                    return _operator;

                case Renvilia.Twig.Parser.TwigTokens.T_T_APPLY:
                case Renvilia.Twig.Parser.TwigTokens.T_T_AUTOESCAPE:
                case Renvilia.Twig.Parser.TwigTokens.T_T_BLOCK:
                case Renvilia.Twig.Parser.TwigTokens.T_T_BLOCKTEXT:
                case Renvilia.Twig.Parser.TwigTokens.T_T_CURLYCLOSE:
                case Renvilia.Twig.Parser.TwigTokens.T_T_CURLYOPEN:
                case Renvilia.Twig.Parser.TwigTokens.T_T_DO:
                case Renvilia.Twig.Parser.TwigTokens.T_T_ELIF:
                case Renvilia.Twig.Parser.TwigTokens.T_T_ELSE:
                case Renvilia.Twig.Parser.TwigTokens.T_T_EMBED:
                case Renvilia.Twig.Parser.TwigTokens.T_T_EMPTY:
                case Renvilia.Twig.Parser.TwigTokens.T_T_ENDAPPLY:
                case Renvilia.Twig.Parser.TwigTokens.T_T_ENDAUTOESCAPE:
                case Renvilia.Twig.Parser.TwigTokens.T_T_ENDBLOCK:
                case Renvilia.Twig.Parser.TwigTokens.T_T_ENDDO:
                case Renvilia.Twig.Parser.TwigTokens.T_T_ENDEMBED:
                case Renvilia.Twig.Parser.TwigTokens.T_T_ENDFILTER:
                case Renvilia.Twig.Parser.TwigTokens.T_T_ENDFOR:
                case Renvilia.Twig.Parser.TwigTokens.T_T_ENDIF:
                case Renvilia.Twig.Parser.TwigTokens.T_T_ENDIMPORT:
                case Renvilia.Twig.Parser.TwigTokens.T_T_ENDMACRO:
                case Renvilia.Twig.Parser.TwigTokens.T_T_ENDSET:
                case Renvilia.Twig.Parser.TwigTokens.T_T_ENDSPACELESS:
                case Renvilia.Twig.Parser.TwigTokens.T_T_ENDTAG:
                case Renvilia.Twig.Parser.TwigTokens.T_T_ENDTEXT:
                case Renvilia.Twig.Parser.TwigTokens.T_T_ENDUSE:
                case Renvilia.Twig.Parser.TwigTokens.T_T_ENDVERBATIM:
                case Renvilia.Twig.Parser.TwigTokens.T_T_FILTER:
                case Renvilia.Twig.Parser.TwigTokens.T_T_FOR:
                case Renvilia.Twig.Parser.TwigTokens.T_T_FROM:
                case Renvilia.Twig.Parser.TwigTokens.T_T_IF:
                case Renvilia.Twig.Parser.TwigTokens.T_T_IMPORT:
                case Renvilia.Twig.Parser.TwigTokens.T_T_IN:
                case Renvilia.Twig.Parser.TwigTokens.T_T_INCLUDE:
                case Renvilia.Twig.Parser.TwigTokens.T_T_IS:
                case Renvilia.Twig.Parser.TwigTokens.T_T_MACRO:
                case Renvilia.Twig.Parser.TwigTokens.T_T_NULLVALUE:
                case Renvilia.Twig.Parser.TwigTokens.T_T_SET:
                case Renvilia.Twig.Parser.TwigTokens.T_T_SPACELESS:
                case Renvilia.Twig.Parser.TwigTokens.T_T_TAG:
                case Renvilia.Twig.Parser.TwigTokens.T_T_TEXT:
                case Renvilia.Twig.Parser.TwigTokens.T_T_USE:
                case Renvilia.Twig.Parser.TwigTokens.T_T_VERBATIM:
                    // A tag word such as set or block can also be used as an identifier. If the
                    // name table holds this text at this span, the token is drawn as a variable
                    // rather than a keyword.
                    if (EngineUtils.IsName(_ast.Names, text, position.ToVsSpan()))
                        return _variable;
                    return _keyword;

                case Renvilia.Twig.Parser.TwigTokens.T_PARENCLOSE:
                case Renvilia.Twig.Parser.TwigTokens.T_PARENOPEN:
                case Renvilia.Twig.Parser.TwigTokens.T_COMMA:
                case Renvilia.Twig.Parser.TwigTokens.T_FULLSTOP:
                case Renvilia.Twig.Parser.TwigTokens.T_COLONS:
                case Renvilia.Twig.Parser.TwigTokens.T_QUEST:
                case Renvilia.Twig.Parser.TwigTokens.T_BRACKETSCLOSE:
                case Renvilia.Twig.Parser.TwigTokens.T_BRACKETSOPEN:
                case Renvilia.Twig.Parser.TwigTokens.T_VARIABLE_ARROW:
                case Renvilia.Twig.Parser.TwigTokens.T_VARIABLE_DOT:
                case Renvilia.Twig.Parser.TwigTokens.T_VARIABLE_ELVIS:
                case Renvilia.Twig.Parser.TwigTokens.T_VARIABLE_N_ARROW:
                case Renvilia.Twig.Parser.TwigTokens.T_VARIABLE_N_DOT:
                case Renvilia.Twig.Parser.TwigTokens.T_VARIABLE_N_ELVIS:
                case Renvilia.Twig.Parser.TwigTokens.T_VARIABLE_N_QUEST:
                case Renvilia.Twig.Parser.TwigTokens.T_VARIABLE_QUEST:
                case Renvilia.Twig.Parser.TwigTokens.T_VARIABLE_SBRACKETS:
                    return _delimiter;

                // HTML text outside the Twig tags gets the same string type as quoted literals.
                case Renvilia.Twig.Parser.TwigTokens.T_INLINE_HTML:
                    return _string;

                case Renvilia.Twig.Parser.TwigTokens.T_APOSTR_STRING:
                case Renvilia.Twig.Parser.TwigTokens.T_SEM_QUOT_STRING:
                case Renvilia.Twig.Parser.TwigTokens.T_QUOT_STRING:
                    return _string;

                case Renvilia.Twig.Parser.TwigTokens.T_CURLYCLOSE:
                case Renvilia.Twig.Parser.TwigTokens.T_CURLYCLOSE_PERCENT:
                case Renvilia.Twig.Parser.TwigTokens.T_CURLYOPEN:
                    // The curly-brace delimiter tokens listed here are drawn with the comment
                    // type.
                    return _comment;

                case Renvilia.Twig.Parser.TwigTokens.T_NAME:
                    return _variable;

                case Renvilia.Twig.Parser.TwigTokens.T_NUMBER:
                    return _number;

                // Any token kind not listed above, including ones added later, is drawn as
                // punctuation.
                default:
                    return _delimiter;
            }
        }

        /// <summary>
        /// Get classification spans in given range.
        /// </summary>
        /// <param name="span">Range to be classified.</param>
        /// <returns>List of classification spans.</returns>
        public IList<ClassificationSpan> GetClassificationSpans(SnapshotSpan span)
        {
            // Returned empty when there are no artifacts or none of them intersect the span.
            List<ClassificationSpan> result = new List<ClassificationSpan>();

            // Get artifact collection
            ArtifactCollection artifacts = _artifactsGetter();
            if (artifacts == null)
                return result;

            // Find first twig span
            int startIndex = artifacts.GetLastItemBeforeOrAtPosition(span.Start);
            startIndex = (startIndex < 0) ? 0 : startIndex;
            // A negative result means no artifact starts at or after the span end, so the scan
            // runs to the last artifact. The inclusive range may take in one artifact past the
            // span, and the intersection test below drops it.
            int endIndex = artifacts.GetFirstItemAfterOrAtPosition(span.End);
            endIndex = (endIndex < 0) ? artifacts.Count - 1 : endIndex;

            for (int i = startIndex; i <= endIndex; ++i)
            {
                // Other artifact kinds in the range are left for other classifiers.
                if (!(artifacts[i] is TwigArtifact)) continue;

                TwigArtifact a = (TwigArtifact)artifacts[i];
                // This drops the artifacts at the range edges that sit in the index window but do
                // not overlap the requested text.
                if (!a.Intersect(span.Span.Start, span.Span.Length)) continue;

                // Map twig tokens to classifications
                result.AddRange(a.Tokens.Select(t => new ClassificationSpan(
                    // Construct new span. ToVS token span into snapshot's version (will be mapped to requested version).
                    new SnapshotSpan(span.Snapshot, t.Position.InVersion(t.Version.Version, span.Snapshot.Version)),
                    // Map it
                    TokenToClassification(t.Token, t.Text, new Renvilia.PHP.Text.Span(t.Position.Start, t.Position.Length)))
                ));
            }

            // The spans are in artifact order and then in token order within each artifact.
            return result;
        }
    }
}
