/*
 * Produces syntax-highlighting spans for Smarty tags in a template and, as a side effect, rebuilds
 * each tag's recorded variables and syntax errors. On each request it fetches the current artifact
 * collection through a getter and picks the artifacts around the requested span. It lexes each
 * artifact's inner text with one reused lexer, feeds every token to a new SmartySyntaxVerifier,
 * and maps token kinds to classification types looked up once in the constructor. Separator
 * lengths are re-read from the collection's SmartyCodeArtifactProcessor on every pass, so a
 * delimiter change in project settings takes effect on the next request.
 */
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Text;
using Renvilia.VisualStudio.Editor.Smarty.Syntax;
using Microsoft.WebTools.Languages.Html.Artifacts;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Text.Editor;
using System;
using System.Collections.Generic;

namespace Renvilia.VisualStudio.Editor.Smarty
{
    /// <summary>
    /// Classifier for Smarty highlighting
    /// </summary>
    public class SmartyClassifier : IClassifier
    {
        readonly IClassificationType _keyword;
        readonly IClassificationType _comment;
        readonly IClassificationType _string;
        readonly IClassificationType _delimiter;
        readonly IClassificationType _variable;
        readonly IClassificationType _number;
        /// <summary>
        /// Called on every classification request rather than cached, so a rebuilt collection is
        /// picked up; a null result yields no spans.
        /// </summary>
        readonly Func<ArtifactCollection> _artifactsGetter;
        /// <summary>
        /// Refreshed from the artifact processor at the start of each pass; they stay at zero while
        /// the collection has no SmartyCodeArtifactProcessor.
        /// </summary>
        int _leftSepLen = 0;
        int _rightSepLen = 0;

        /// <summary>
        /// Names passed to the classification registry; Operator is the type used for delimiters,
        /// operators and logic operators, while variables use the registry's "PHP - Variable" type.
        /// </summary>
        public const string Keyword = "keyword";
        public const string Comment = "comment";
        public const string String = "string";
        public const string Operator = "operator";
        public const string Number = "number";

        /// <summary>
        /// Wraps a fixed collection in a getter so both constructors share the same lookup path.
        /// </summary>
        public SmartyClassifier(ArtifactCollection artifacts, IClassificationTypeRegistryService registry) : this(() => artifacts, registry)
        {

        }

        public SmartyClassifier(Func<ArtifactCollection> artifactsGetter, IClassificationTypeRegistryService registry)
        {
            _artifactsGetter = artifactsGetter;
            _keyword = registry.GetClassificationType(SmartyClassifier.Keyword);
            _comment = registry.GetClassificationType(SmartyClassifier.Comment);
            _string = registry.GetClassificationType(SmartyClassifier.String);
            _delimiter = registry.GetClassificationType(SmartyClassifier.Operator);
            _variable = registry.GetClassificationType("PHP - Variable");
            _number = registry.GetClassificationType(Number);
        }

        private void SetDelimiterLen(ArtifactCollection artifacts)
        {
            SmartyCodeArtifactProcessor processor = SmartyCodeArtifactProcessor.GetArtifactProcessor(artifacts);
            if (processor != null)
            {
                _leftSepLen = processor.LeftSeparator.Length;
                _rightSepLen = processor.RightSeparator.Length;
            }
        }

        /// <summary>
        /// One lexer instance is restarted for each artifact instead of being created per call.
        /// </summary>
        private ISmartyLexer _lexer = new SmartyLexer();

        public IList<ClassificationSpan> GetClassificationSpans(SnapshotSpan span)
        {
            var list = new List<ClassificationSpan>();
            var artifacts = _artifactsGetter();
            if (artifacts != null)
            {
                SetDelimiterLen(artifacts);
                ITextSnapshot snapshot = span.Snapshot;
                string text = snapshot.GetText();
                // Widens the lookup to whole artifacts, from the last one at or before the span
                // start to the first one at or after its end. A miss on either side falls back to
                // the first or last artifact; with an empty collection endIdx becomes -1, so the
                // loop does not run.
                int startIdx = artifacts.GetLastItemBeforeOrAtPosition(span.Start);
                if (startIdx < 0)
                    startIdx = 0;
                int endIdx = artifacts.GetFirstItemAfterOrAtPosition(span.End);
                if (endIdx < 0)
                    endIdx = artifacts.Count - 1;

                for (int i = startIdx; i <= endIdx; i++)
                {
                    // Skips artifacts whose range no longer fits the snapshot text, e.g. an
                    // artifact ending at 120 when the text is now 100 characters long.
                    if (artifacts[i].Start >= 0 && artifacts[i].End <= text.Length)
                    {
                        var tempArtifact = artifacts[i] as SmartyArtifact;
                        if (tempArtifact != null)
                        {
                            // Variables and Errors are rebuilt from scratch on every pass, so they
                            // reflect only the latest classification of this artifact; spans are
                            // produced for the whole artifact even when only part of it lies in
                            // the requested span.
                            tempArtifact.Variables.Clear();

                            // The lexer sees only the inner text, so token positions are relative
                            // to InnerRange.Start and are shifted back into snapshot coordinates;
                            // e.g. a token at 2 in an artifact whose inner range starts at 40 maps
                            // to 42.
                            _lexer.Start(text.Substring(tempArtifact.InnerRange.Start, tempArtifact.InnerRange.Length), 0);
                            SmartyTokens token;
                            var verifier = new SmartySyntaxVerifier();
                            tempArtifact.Errors.Clear();
                            while ((token = _lexer.GetNextToken()) != SmartyTokens.End)
                            {
                                Span currentToken = _lexer.GetTokenPosition();
                                SnapshotSpan currentSpan = new SnapshotSpan(span.Snapshot, currentToken.Start + tempArtifact.InnerRange.Start, currentToken.Length);
                                // The verifier receives every token, including kinds that get no
                                // classification in the switch below.
                                verifier.NextToken(token, _lexer.GetTokenText(), tempArtifact, currentSpan);

                                switch (token)
                                {
                                    case SmartyTokens.Delimiter:
                                    case SmartyTokens.Operator:
                                    case SmartyTokens.LogicOperator:
                                        list.Add(new ClassificationSpan(currentSpan, _delimiter));
                                        break;
                                    case SmartyTokens.Type:
                                    case SmartyTokens.Keyword:
                                    case SmartyTokens.ModifierKeyword:
                                        list.Add(new ClassificationSpan(currentSpan, _keyword));
                                        break;
                                    case SmartyTokens.Variable:
                                        list.Add(new ClassificationSpan(currentSpan, _variable));
                                        string variableName = _lexer.GetTokenText();
                                        // Only the first occurrence of each variable name is
                                        // recorded, and its position is relative to the inner
                                        // range rather than the snapshot.
                                        if (!string.IsNullOrEmpty(variableName) && !tempArtifact.Variables.ContainsKey(variableName))
                                        {
                                            tempArtifact.Variables.Add(variableName, new SmartyVariableNode(variableName, string.Empty, currentToken));
                                        }
                                        break;
                                    case SmartyTokens.String:
                                        list.Add(new ClassificationSpan(currentSpan, _string));
                                        break;
                                    case SmartyTokens.Number:
                                        list.Add(new ClassificationSpan(currentSpan, _number));
                                        break;
                                    case SmartyTokens.Comment:
                                        list.Add(new ClassificationSpan(currentSpan, _comment));
                                        break;
                                }
                            }
                            // A final End token closes verification; its span covers the last
                            // _rightSepLen characters of the artifact, where the closing separator
                            // sits.
                            verifier.NextToken(SmartyTokens.End, string.Empty, tempArtifact, new SnapshotSpan(span.Snapshot, tempArtifact.End - _rightSepLen, _rightSepLen));
                        }
                    }
                }
            }

            return list;
        }

        /// <summary>
        /// The empty accessors mean no change notification is ever raised, so the editor gets new
        /// spans only when it asks again.
        /// </summary>
        public event EventHandler<ClassificationChangedEventArgs> ClassificationChanged
        {
            add
            {
                // don't support dynamic classification.
            }
            remove
            {
            }
        }
    }
}
