/*
 * Colors Smarty tags in buffers of the smarty content type. The provider keeps one
 * SmartyClassifier per buffer. On each request the classifier fetches the HTML classifier's
 * artifact collection and reads the delimiter lengths from the Smarty artifact processor. It then
 * relexes every artifact around the requested span, maps each token to a classification type,
 * rebuilds the artifact's variable table and feeds each token to a syntax verifier.
 * ClassificationChanged is never raised, so results are recomputed only when the editor asks
 * again.
 */
#region Using

using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using Renvilia.VisualStudio.Editor.Htmlx.Artifacts;
using Renvilia.VisualStudio.Editor.Htmlx.Smarty.Syntax;
using Microsoft.WebTools.Languages.Html.Artifacts;
using Microsoft.WebTools.Languages.Html.Editor.Classification;
using IOleServiceProvider = Microsoft.VisualStudio.OLE.Interop.IServiceProvider;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Utilities;
using Microsoft.WebTools.Languages.Shared.Text;
using Microsoft.WebTools.Languages.Shared.Editor.Services;

#endregion

namespace Renvilia.VisualStudio.Editor.Htmlx.Smarty
{
    [Export(typeof(IClassifierProvider))]
    [Order(After = "Microsoft.WebTools.Languages.Html.Editor.Classification.HtmlClassificationProvider")]
    [ContentType("smarty")]
    public class SmartyClassifierProvider : IClassifierProvider
    {
        [Import]
        public IClassificationTypeRegistryService Registry { get; set; }

        public IClassifier GetClassifier(ITextBuffer textBuffer)
        {
            HtmlClassifier classifier = null;
            // The HtmlClassifier lookup waits until the getter is first called. Its result is then
            // kept in the captured local, so later calls reuse it.
            Func<ArtifactCollection> artifactsGetter = () => (classifier ??
                                                              (classifier =
                                                                  ServiceManager
                                                                      .GetService<HtmlClassifier>(
                                                                          textBuffer))).ArtifactCollection;
            // Stored as a singleton in the buffer's property bag, so repeated calls for the same
            // buffer return the first classifier created.
            return textBuffer.Properties.GetOrCreateSingletonProperty(() => new SmartyClassifier(artifactsGetter, Registry));
        }
    }

    public class SmartyClassifier : IClassifier
    {
        public const string Keyword = "keyword";

        public const string Comment = "comment";

        public const string String = "string";

        public const string Operator = "operator";

        public const string Number = "number";

        /// <summary>
        /// Static, so every classifier instance shares one lexer. Each artifact is restarted on it
        /// before its tokens are read.
        /// </summary>
        private static ISmartyLexer _lexer = new SmartyLexer();

        private readonly IClassificationType _keyword;

        private readonly IClassificationType _comment;

        private readonly IClassificationType _string;

        private readonly IClassificationType _delimiter;

        private readonly IClassificationType _variable;

        private readonly IClassificationType _number;

        #region Properties

        private readonly Func<ArtifactCollection> _artifactsGetter;

        /// <summary>
        /// Lengths of the processor's current left and right delimiters. They are refreshed at the
        /// start of every GetClassificationSpans call.
        /// </summary>
        private int _leftSepLen;

        private int _rightSepLen;

        #endregion Properties

        #region Constructors

        public SmartyClassifier(ArtifactCollection artifacts, IClassificationTypeRegistryService registry)
            : this(
                () => { return artifacts; }, registry)
        {
        }

        public SmartyClassifier(Func<ArtifactCollection> artifactsGetter, IClassificationTypeRegistryService registry)
        {
            _artifactsGetter = artifactsGetter;

            _keyword = registry.GetClassificationType(Keyword);
            _comment = registry.GetClassificationType(Comment);
            _string = registry.GetClassificationType(String);
            _delimiter = registry.GetClassificationType(Operator);
            // Variables use the PHP variable classification type, not one of the constants above.
            _variable = registry.GetClassificationType("PHP - Variable");
            _number = registry.GetClassificationType(Number);
        }

        #endregion Constructors

        /// <summary>
        /// Needs the collection to carry a SmartyCodeArtifactProcessor, because the result of
        /// GetArtifactProcessor is used without a null check.
        /// </summary>
        private void SetDelimiterLen(ArtifactCollection artifacts)
        {
            var processor = SmartyCodeArtifactProcessor.GetArtifactProcessor(artifacts);
            _leftSepLen = processor.LeftSeparator.Length;
            _rightSepLen = processor.RightSeparator.Length;
        }

        #region IClassifier Members

        public IList<ClassificationSpan> GetClassificationSpans(SnapshotSpan span)
        {
            var spans = new List<ClassificationSpan>();

            var artifacts = _artifactsGetter.Invoke();
            SetDelimiterLen(artifacts);
            // The whole snapshot text is taken because artifact offsets are absolute snapshot
            // positions.
            var text = span.Snapshot.GetText();

            // Widens the work range to the artifact before the span start. A negative result,
            // meaning there is none, restarts from the first artifact.
            var firstItemBeforePosition = artifacts.GetFirstItemBeforePosition(span.Start);
            if (firstItemBeforePosition < 0)
            {
                firstItemBeforePosition = 0;
            }

            // Likewise reaches to the artifact at or after the span end, or else to the last
            // artifact. With an empty collection the range is 0 to -1, so the loop body never
            // runs.
            var firstItemAfterOrAtPosition = artifacts.GetFirstItemAfterOrAtPosition(span.End);
            if (firstItemAfterOrAtPosition < 0)
            {
                firstItemAfterOrAtPosition = artifacts.Count - 1;
            }

            for (var index = firstItemBeforePosition; index <= firstItemAfterOrAtPosition; index++)
            {
                // The cast assumes every artifact in the collection is a SmartyArtifact.
                var artifact = (SmartyArtifact)artifacts[index];
                artifact.Variables.Clear();

                // Lexes the artifact text that follows the left delimiter. Example: with "{"
                // (length 1) and an artifact at 10 of length 8, the lexer gets the 7 characters
                // from 11, closing delimiter included. Min and Max keep the substring inside an
                // artifact shorter than the delimiter.
                _lexer.Start(text.Substring(artifact.Start + Math.Min(artifact.Length, _leftSepLen), Math.Max(0, artifact.Length - _leftSepLen)), 0);

                SmartyTokens token;
                SmartySyntaxVerifier syntaxVerifier = new SmartySyntaxVerifier();
                artifact.Errors.Clear();
                while ((token = _lexer.GetNextToken()) != SmartyTokens.End)
                {
                    var tokenPositionOriginal = _lexer.GetTokenPosition();
                    // Token offsets are relative to the lexed substring, so the artifact start and
                    // the left delimiter length are added to get snapshot positions. The relative
                    // span is still used for the variable node.
                    var tokenPosition = new SnapshotSpan(span.Snapshot, tokenPositionOriginal.Start + artifact.Start + _leftSepLen, tokenPositionOriginal.Length);
                    syntaxVerifier.NextToken(token, _lexer.GetTokenText(), artifact, tokenPosition);
                    switch (token)
                    {
                        case SmartyTokens.Delimiter:
                        case SmartyTokens.Operator:
                        case SmartyTokens.LogicOperator:
                            spans.Add(new ClassificationSpan(tokenPosition, _delimiter));
                            break;
                        case SmartyTokens.Type:
                        case SmartyTokens.Keyword:
                        case SmartyTokens.ModifierKeyword:
                            spans.Add(new ClassificationSpan(tokenPosition, _keyword));
                            break;
                        case SmartyTokens.Variable:
                            spans.Add(new ClassificationSpan(tokenPosition, _variable));
                            var tokenText = _lexer.GetTokenText();
                            // Only the first occurrence of each non-empty name is recorded, with
                            // its position relative to the text after the left delimiter.
                            if (!string.IsNullOrEmpty(tokenText) && !artifact.Variables.ContainsKey(tokenText))
                            {
                                artifact.Variables.Add(tokenText, new SmartyVariableNode(tokenText, string.Empty, tokenPositionOriginal, null));
                            }
                            break;
                        case SmartyTokens.String:
                            spans.Add(new ClassificationSpan(tokenPosition, _string));
                            break;
                        case SmartyTokens.Number:
                            spans.Add(new ClassificationSpan(tokenPosition, _number));
                            break;
                        case SmartyTokens.Comment:
                            spans.Add(new ClassificationSpan(tokenPosition, _comment));
                            break;
                    }
                }
                // Tells the verifier the input has ended, using a span over the last _rightSepLen
                // characters of the artifact, where the closing delimiter sits.
                syntaxVerifier.NextToken(SmartyTokens.End, string.Empty, artifact, new SnapshotSpan(span.Snapshot, artifact.Start + artifact.Length - _rightSepLen, _rightSepLen));
            }

            return spans;
        }

        /// <summary>
        /// Empty accessors, so handlers are discarded and no change notification is ever sent.
        /// </summary>
        public event EventHandler<ClassificationChangedEventArgs> ClassificationChanged
        {
            add
            {
            }
            remove
            {
            }
        }

        #endregion
    }
}
