/*
 * Holds the tokens, lexer states and errors for one Twig region of an HTML buffer, and keeps them
 * current as the buffer is edited. Each artifact subscribes to its buffer's Changed event. When an
 * edit touches its span or the lines it covers, it relexes only its own text, starting from the
 * lexer state saved at its start. TokenAtPosition then finds the token at a position by binary
 * search over the token list. When the position falls on the boundary between two tokens, it
 * prefers the token that is not a delimiter, operator or whitespace.
 */
using Renvilia.PHP.Errors;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Syntax;
using Renvilia.Twig.Parser;
using Renvilia.Twig.Parser.Errors;
using Renvilia.VisualStudio.Twig.Common;
using Microsoft.WebTools.Languages.Html.Artifacts;
using Microsoft.VisualStudio.Text;
using Microsoft.WebTools.Languages.Shared.Text;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Renvilia.VisualStudio.Twig.Code
{
    public class TwigArtifact : Artifact
    {
        // Lexer
        private TwigLexer _lexer;

        // Error handling
        private TwigErrorSink _errorSink;

        /// <summary>
        /// Replaced on every successful ReTokenize, so Version always reports the snapshot the
        /// current Tokens were lexed against.
        /// </summary>
        private SnapshotSpan _position;
        public ITextSnapshot Version => _position.Snapshot;

        /// <summary>
        /// ReTokenize reads this artifact's end to rebuild the HTML gap that precedes a lone
        /// T_START_END tag.
        /// </summary>
        private TwigArtifact _previous; // previous artifact

        public List<TwigArtifactToken> Tokens;

        /// <summary>
        /// The lexer restarts from _stateStart on each relex; _stateEnd is overwritten with the
        /// lexer's state after the relex.
        /// </summary>
        private TwigLexerState<TwigLexer.LexicalStates> _stateStart;
        private TwigLexerState<TwigLexer.LexicalStates> _stateEnd;

        // Variables
        public Dictionary<string, INode> Variables = new Dictionary<string, INode>();

        public List<TwigErrorSink.ErrorInstance> Errors => _errors;
        /// <summary>
        /// Holds the errors the shared sink had collected for this artifact. It is refreshed after
        /// each relex.
        /// </summary>
        public List<TwigErrorSink.ErrorInstance> _errors = new List<TwigErrorSink.ErrorInstance>();

        /// <summary>
        /// True only when the range has room for both separators, so the content between them is
        /// not negative in length.
        /// </summary>
        public bool IsRangeValid => Length >= LeftSeparator.Length + RightSeparator.Length;


        /// <summary>
        /// A zero right separator length makes the base treat the region as running to the end of
        /// content; any other value passes None.
        /// </summary>
        public TwigArtifact(ITextSnapshot version, ITextRange range, int leftLength, int rightLength, TwigLexer lexer,
            TwigErrorSink errors, TwigArtifact previousOpt, TwigLexerState<TwigLexer.LexicalStates> startState,
            TwigLexerState<TwigLexer.LexicalStates> endState, List<TwigArtifactToken> tokens)
            : base(ArtifactTreatAs.Code, range, leftLength, rightLength, null, rightLength == 0 ? AdditionalContentInclusion.EndOfContent : AdditionalContentInclusion.None, true)
        {
            this.ClassificationType = "Twig";
            _lexer = lexer;
            _errorSink = errors;
            // Takes the sink's collected errors before clearing it, because the processor passes
            // the same sink to every artifact it creates.
            _errors = _errorSink.Errors;
            _errorSink.Clear();
            _previous = previousOpt;
            _stateStart = startState;
            _stateEnd = endState;
            _position = new SnapshotSpan(version, new Span(range.Start, range.Length));
            Tokens = tokens;
            // The subscription is what drives ReTokenize; without it the tokens would stay tied to
            // the construction snapshot.
            version.TextBuffer.Changed += TextBuffer_Changed;
        }

        public static bool IsTwigArtifact(IArtifact artifact)
        {
            return artifact is TwigArtifact;
        }

        public Span Span => _position;

        public void TextBuffer_Changed(object sender, TextContentChangedEventArgs e)
        {
            ITextBuffer buffer = sender as ITextBuffer;

            var lineStart = Version.GetLineFromPosition(_position.Start.Position);
            var lineEnd = Version.GetLineFromPosition(_position.End.Position);

            // Widening to whole lines means an edit elsewhere on a line the artifact touches also
            // triggers a relex, not only edits inside the span.
            Span lineSpan = Span.FromBounds(lineStart.Start, lineEnd.End).InVersion(Version.Version, e.AfterVersion);
            Span span = Span.InVersion(Version.Version, e.AfterVersion);

            if (buffer != null && e.Changes.Any(c => c.OldSpan.IntersectsWith(span) || c.OldSpan.IntersectsWith(lineSpan)))
            {
                ReTokenize(buffer.CurrentSnapshot, span);
            }
        }

        public void ReTokenize(ITextSnapshot version, Span position)
        {
            // Relexes only for a strictly newer snapshot, so repeated notifications for the same
            // version do nothing.
            if (Version.Version.VersionNumber < version.Version.VersionNumber)
            {
                var originalContent = version.GetText(position);

                _errorSink.Init(version);
                // Maps the saved start position through the edits from the old version to the new
                // one, so the restarted lexer reports positions in the new snapshot's coordinates.
                _stateStart.PositionShift = Tracking.TrackPositionForwardInTime(PointTrackingMode.Negative, _stateStart.PositionShift, Version.Version, version.Version);

                var l = new List<TwigArtifactToken>();
                _lexer.Initialize(new StringReader(originalContent), _stateStart);

                for (TwigTokens t = (TwigTokens)_lexer.GetNextToken(); t != TwigTokens.EOF; t = (TwigTokens)_lexer.GetNextToken())
                {
                    var pos = _lexer.TokenPosition;
                    string text = _lexer.TokenText;

                    // Whitespace and plain text are left out, so Tokens holds only tokens the
                    // parser and TokenAtPosition need.
                    if ((int)t != (int)TwigTokens.T_WHITESPACE && (int)t != (int)TwigTokens.T_TEXT)
                    {
                        l.Add(new TwigArtifactToken(t, pos.ToVsSpan(), _lexer.TokenText, _lexer.TokenValue, version));
                    }
                }

                // If no var/block/comment tokens found then the span passed in was within the delimiters. Add a placeholder
                // token for the code provider to key off of.
                if (l.Count == 1 && l[0].Token == TwigTokens.T_START_END)
                {
                    // Rebuilds the HTML gap between the previous region's end and this tag, as
                    // GetArtifacts does. With no previous artifact the gap starts at the document start.
                    Span startEnd = Span.FromBounds(_previous != null ? _previous._position.End.Position : 0, l[0].Position.Start);
                    // For example, if the previous artifact ends at 40 and the tag starts at 55,
                    // the token covers 40..55 and carries that text.
                    TwigArtifactToken startEndToken = new TwigArtifactToken(TwigTokens.T_INLINE_HTML, startEnd,
                        version.GetText(startEnd), new SemanticValueType(), version);
                    l.Insert(0, startEndToken);
                }

                // Tokens, position, errors and end state are swapped together, after lexing has
                // finished.
                Tokens = l;
                _position = new SnapshotSpan(version, position);
                _errors = _errorSink.Errors;
                _errorSink.Clear();
                _stateEnd = _lexer.CompleteState;
            }
        }

        /// <summary>
        /// Keeps prefered unless it is a delimiter, operator or whitespace and other is not. For
        /// example, at the boundary between "{{" and a name, the name wins.
        /// </summary>
        private TwigArtifactToken? SelectToken(TwigArtifactToken prefered, TwigArtifactToken other)
        {
            return !(prefered.IsDelimiterOperatorWhitespace && !other.IsDelimiterOperatorWhitespace) ? prefered : other;
        }

        /// <summary>
        /// With strict set, a hit counts only if the token contains pos. Otherwise boundary
        /// positions are resolved between neighbouring tokens. It returns null when no token
        /// touches pos.
        /// </summary>
        public TwigArtifactToken? TokenAtPosition(int pos, bool strict = false)
        {
            // The zero-length probe at pos, compared with TokenComparer, matches any token that
            // contains or touches pos. The search needs Tokens sorted by position.
            int i = Tokens.BinarySearch(new TwigArtifactToken(TwigTokens.EOF, new Span(pos, 0), string.Empty, new SemanticValueType(), null), new TokenComparer());

            if (i < 0)
            {
                return null;
            }

            if (strict)
            {
                return Tokens[i].Position.Contains(pos) ? Tokens[i] : (TwigArtifactToken?)null;
            }

            // A position on the outer edge of the first or last token has no neighbour to compete
            // with, so that token is returned directly.
            if (Tokens[i].Position.ContainsExclusive(pos) || (Tokens[i].Position.Start == pos && i == 0) || (Tokens[i].Position.End == pos && i == Tokens.Count - 1))
            {
                return Tokens[i];
            }
            else if (Tokens[i].Position.Start == pos)
            {
                // i is above zero here, because a start match at index 0 was already returned
                // above.
                TwigArtifactToken prev = Tokens[i - 1];
                TwigArtifactToken curr = Tokens[i];
                return SelectToken(curr, prev);
            }
            else if (Tokens[i].Position.End == pos)
            {
                TwigArtifactToken curr = Tokens[i];
                // i is below the last index here, because an end match on the last token was
                // already returned above.
                TwigArtifactToken next = Tokens[i + 1];
                return SelectToken(curr, next);
            }

            return null;
        }

        /// <summary>
        /// Overlapping or touching ranges compare equal. For token 5..9 and a probe at 9, neither 9
        /// &lt; 9 nor 9 &gt; 9 holds, so the result is 0.
        /// </summary>
        class TokenComparer : IComparer<TwigArtifactToken>
        {
            public int Compare(TwigArtifactToken x, TwigArtifactToken y)
            {
                if (x.Position.End < y.Position.Start) return -1;

                if (x.Position.Start > y.Position.End) return 1;

                return 0;
            }
        }

    }
}
