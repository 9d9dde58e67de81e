/*
 * Lexes the whole current buffer text with TwigLexer and groups the resulting tokens into
 * TwigArtifact regions, which it adds to the artifact collection. Comments, variables and
 * T_START_END tags each become a self-contained artifact. Push tokens open a region that collects
 * inner tokens until the matching pop token closes it. Each artifact stores the lexer state from
 * just before its first token and after its last, plus a link to the previous artifact, so it can
 * later relex itself alone. ArtifactsChanged is raised once the whole buffer has been scanned.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Microsoft.VisualStudio.Text;

using Microsoft.WebTools.Languages.Html.Artifacts;
using Microsoft.WebTools.Languages.Shared.Text;
using Microsoft.WebTools.Languages.Html.Parser.Def;
using Renvilia.PHP.Errors;
using Renvilia.Twig.Parser;
using Renvilia.VisualStudio.Twig.Common;
using Renvilia.VisualStudio.Shell;
using Span = Renvilia.PHP.Text.Span;
using System.Linq;

namespace Renvilia.VisualStudio.Twig.Code
{
    public class TwigArtifactProcessor : IArtifactProcessor, ISensitiveFragmentSeparatorsInfo, ICommentSeparatorInfo
    {
        private ITextBuffer _buffer;
        /// <summary>
        /// TwigArtifactCollection checks edited text for these characters to decide whether an edit
        /// may have changed a Twig boundary.
        /// </summary>
        public static readonly char[] DelimiterCharacters = new char[] {'{', '%', '-', '#', '}'};

        public bool IsReady => true;

        /// <summary>
        /// Each trimmed separator adds the "-" on the inner side, for example "{%-" and "-%}".
        /// </summary>
        public const string TrimSign = "-";

        public const string StartBlockSeparator = "{%";
        public const string StartBlockSeparatorTrim = StartBlockSeparator + TrimSign;
        public const string EndBlockSeparator = "%}";
        public const string EndBlockSeparatorTrim = TrimSign + EndBlockSeparator;

        public const string StartVarSeparator = "{{";
        public const string StartVarSeparatorTrim = StartVarSeparator + TrimSign;

        public const string EndVarSeparator = "}}";
        public const string EndVarSeparatorTrim = TrimSign + EndVarSeparator;

        public const string StartCommentSeparator = "{#";
        public const string StartCommentSeparatorTrim = StartCommentSeparator + TrimSign;

        public const string EndCommentSeparator = "#}";
        public const string EndCommentSeparatorTrim = TrimSign + EndCommentSeparator;

        public string LeftSeparator => StartBlockSeparator;

        public string RightSeparator => "%";

        public string LeftCommentSeparator => StartCommentSeparator;

        public string RightCommentSeparator => EndCommentSeparator;

        public TwigArtifactProcessor(ITextBuffer textBuffer)
        {
            _buffer = textBuffer;
        }

        /// <summary>
        /// Carries the filled collection together with the snapshot it was built from, so handlers
        /// can match the artifacts to a text version.
        /// </summary>
        public class ArtifactsEventArgs : EventArgs
        {
            private ArtifactCollection _artifactCollection;
            private ITextSnapshot _version;

            public ArtifactCollection ArtifactCollection => _artifactCollection;
            public ITextSnapshot Version => _version;

            public ArtifactsEventArgs(ArtifactCollection artifactCollection, ITextSnapshot version)
            {
                _artifactCollection = artifactCollection;
                _version = version;
            }
        }
        public event EventHandler<ArtifactsEventArgs> ArtifactsChanged;

        /// <summary>
        /// The text argument is not read. Content comes from the buffer's current snapshot, and the
        /// same sink collects errors for every artifact.
        /// </summary>
        public void GetArtifacts(ITextProvider text, ArtifactCollection artifactCollection)
        {
            string originalContent = _buffer.CurrentSnapshot.GetText();
            TwigErrorSink sink = new TwigErrorSink();
            sink.Init(_buffer.CurrentSnapshot);

            TwigLexer lexer = new TwigLexer(new StringReader(originalContent), sink);

            // fullEnd always holds the lexer state after the last token consumed. fullStart is
            // copied from it whenever a new region begins, giving the state just before that
            // region.
            TwigLexerState<TwigLexer.LexicalStates> fullEnd = lexer.CompleteState;
            TwigLexerState<TwigLexer.LexicalStates> fullStart = lexer.CompleteState;
            // Collects the tokens of an open push/pop region. It is replaced at each push and
            // reset after each pop.
            List<TwigArtifactToken> innerTokens = new List<TwigArtifactToken>();
            Span fullStartSpan = Span.Invalid;
            TwigArtifact previousArtifact = null;

            for (TwigTokens t = (TwigTokens)lexer.GetNextToken(); t != TwigTokens.EOF; t = (TwigTokens)lexer.GetNextToken())
            {
                var pos = lexer.TokenPosition;
                var text2 = lexer.TokenText;

                if (t == TwigTokens.T_COMMENT)
                {
                    fullStart = fullEnd;

                    // The range covers the token's text with trailing whitespace trimmed, so the
                    // artifact ends at the closing delimiter and not at the line break after it.
                    var completeRange = new TextRange(pos.Start, text2.TrimEnd(EngineUtils.Whitespaces).Length);
                    // A comment is one token, so it becomes a complete artifact with two-character
                    // separators on each side.
                    artifactCollection.Add(previousArtifact = new TwigArtifact(_buffer.CurrentSnapshot, completeRange, 2, 2, lexer, sink, previousArtifact, fullStart, lexer.CompleteState, new List<TwigArtifactToken> { new TwigArtifactToken(t, pos.ToVsSpan(), lexer.TokenText, lexer.TokenValue, _buffer.CurrentSnapshot) }));
                    fullEnd = lexer.CompleteState;
                }
                else if (t == TwigTokens.T_VAR)
                {
                    fullStart = fullEnd;

                    var completeRange = new TextRange(pos.Start, text2.TrimEnd(EngineUtils.Whitespaces).Length);
                    // A variable tag is handled the same way as a comment: one token and 2/2
                    // separators.
                    artifactCollection.Add(previousArtifact = new TwigArtifact(_buffer.CurrentSnapshot, completeRange, 2, 2, lexer, sink, previousArtifact, fullStart, lexer.CompleteState, new List<TwigArtifactToken> { new TwigArtifactToken(t, pos.ToVsSpan(), lexer.TokenText, lexer.TokenValue, _buffer.CurrentSnapshot) }));
                    fullEnd = lexer.CompleteState;
                }
                else if (t == TwigTokens.T_START_END)
                {
                    fullStart = fullEnd;

                    var completeRange = new TextRange(pos.Start, text2.TrimEnd(EngineUtils.Whitespaces).Length);
                    // Uses the end of the last artifact, or the buffer start when there is none.
                    // The gap from there to this tag becomes an inline HTML token.
                    var rangeBetween = Microsoft.VisualStudio.Text.Span.FromBounds(artifactCollection.Any() ? artifactCollection.Last().End : 0, pos.Start);
                    // The inline HTML token comes first, followed by the tag token. ReTokenize
                    // rebuilds the same pair when only the tag token comes back.
                    artifactCollection.Add(previousArtifact = new TwigArtifact(_buffer.CurrentSnapshot, completeRange, 2, 2, lexer, sink, previousArtifact, fullStart, lexer.CompleteState, new List<TwigArtifactToken> { new TwigArtifactToken(TwigTokens.T_INLINE_HTML, rangeBetween, originalContent.Substring(rangeBetween.Start, rangeBetween.Length), lexer.TokenValue, _buffer.CurrentSnapshot), new TwigArtifactToken(t, pos.ToVsSpan(), lexer.TokenText, lexer.TokenValue, _buffer.CurrentSnapshot) }));
                    fullEnd = lexer.CompleteState;
                }
                else if (t == TwigTokens.T_PUSH_STATEMENT || t == TwigTokens.T_PUSH_VAR || t == TwigTokens.T_PUSH_COMMENT)
                {
                    fullStart = fullEnd;

                    // The push token's span gives both the region's start and its left separator
                    // length.
                    fullStartSpan = pos;
                    innerTokens = new List<TwigArtifactToken> { new TwigArtifactToken(t, pos.ToVsSpan(), lexer.TokenText, lexer.TokenValue, _buffer.CurrentSnapshot) };
                }
                else if (t == TwigTokens.T_POP_STATEMENT || t == TwigTokens.T_POP_VAR || t == TwigTokens.T_POP_COMMENT)
                {
                    innerTokens.Add(new TwigArtifactToken(t, pos.ToVsSpan(), lexer.TokenText, lexer.TokenValue, _buffer.CurrentSnapshot));

                    // For example, a push at 10 and a pop at 20 whose trimmed text is 2 long give
                    // a range of start 10 and length 20 + 2 - 10 = 12.
                    var completeRange = new TextRange(fullStartSpan.Start, pos.Start + text2.TrimEnd(EngineUtils.Whitespaces).Length - fullStartSpan.Start);
                    // The right separator length is the closing token's trimmed length, so trim
                    // markers such as "-%}" count toward it.
                    var innerLength = text2.Trim(EngineUtils.Whitespaces).Length;

                    if (completeRange.End == _buffer.CurrentSnapshot.Length) // EOF
                    {
                        // if there is a new line remove it
                        completeRange = new TextRange(completeRange.Start, completeRange.Length - 1);
                        // The right separator is shortened along with the range so that it stays
                        // inside the shortened range.
                        innerLength--;
                    }

                    artifactCollection.Add(previousArtifact = new TwigArtifact(_buffer.CurrentSnapshot, completeRange, fullStartSpan.Length, innerLength, lexer, sink, previousArtifact, fullStart, lexer.CompleteState, innerTokens));
                    // A fresh list is needed because the artifact just created keeps the previous
                    // one as its Tokens.
                    innerTokens = new List<TwigArtifactToken>();

                    fullEnd = lexer.CompleteState;
                }
                else
                {
                    // Whitespace between the separators is not stored, but the lexer state still
                    // advances past it.
                    if (t != TwigTokens.T_WHITESPACE)
                    {
                        innerTokens.Add(new TwigArtifactToken(t, pos.ToVsSpan(), lexer.TokenText, lexer.TokenValue, _buffer.CurrentSnapshot));
                    }
                    fullEnd = lexer.CompleteState;
                }
            }

            // Raised through GuardedOperations after every token has been consumed, so handlers
            // see the finished collection.
            GuardedOperations.RaiseEvent(this, ArtifactsChanged, new ArtifactsEventArgs(artifactCollection, _buffer.CurrentSnapshot));
        }
    }
}
