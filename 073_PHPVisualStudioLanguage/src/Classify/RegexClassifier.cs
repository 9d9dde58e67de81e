/*
 * Highlights PCRE pattern syntax inside PHP string literals. For each token in the requested span,
 * IsRegExToken scans the shared token buffer backward and forward. It accepts a literal that is
 * either a heredoc labelled PCRE, PREG or REGEX, or a string passed as the first argument of a
 * listed preg_* function. The literal's raw source text is split by PcreToken into pieces, and
 * each piece is mapped to a classification type. Edits that touch heredoc fragments raise
 * ClassificationChanged over the union of those fragments. The Changed handler attached in the
 * constructor is detached in Dispose.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Renvilia.PHP.CodeSense.Parser;
using Renvilia.PHP.CodeSense.Parser.Fragments;
using Renvilia.PHP.ControlFlow.Collections;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Text;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Classification;
using Span = Microsoft.VisualStudio.Text.Span;

namespace PHP.VisualStudio.Language.Classify
{
    public sealed class RegexClassifier : IClassifier, IDisposable
    {
        public event EventHandler<ClassificationChangedEventArgs> ClassificationChanged;

        private readonly ITextBuffer _buffer;
        private readonly TokensBuffer _tokens;
        /// <summary>
        /// Used only by Buffer_Changed, to find heredocs touched by an edit.
        /// </summary>
        private readonly FragmentsList _fragments;

        /// <summary>
        /// Functions whose first argument is a pattern; the name just before the opening
        /// parenthesis is looked up here.
        /// </summary>
        private static readonly HashSet<Name> s_pcreWithPattern = new HashSet<Name>
        {
            new Name("preg_filter"),
            new Name("preg_grep"),
            new Name("preg_match_all"),
            new Name("preg_match"),
            new Name("preg_replace_callback"),
            new Name("preg_replace"),
            new Name("preg_split")
        };

        public RegexClassifier(ITextBuffer buffer)
        {
            ExceptionUtils.ThrowIfNull(buffer);

            _buffer = buffer;
            _tokens = TokensProvider.GetTokens(buffer);
            _fragments = FragmentsProvider.GetFragments(buffer);

            buffer.Changed += Buffer_Changed;
        }

        /// <summary>
        /// Builds one span covering every heredoc fragment that overlaps any changed region, as
        /// measured in the new snapshot. A zero length means nothing has been found yet. Example:
        /// heredocs at [10,40) and [100,130) raise a single change over [10,130), which also covers
        /// the text between them.
        /// </summary>
        private void Buffer_Changed(object sender, TextContentChangedEventArgs e)
        {
            if (_fragments == null)
                return;

            var span = default(Span);
            foreach (var change in e.Changes)
            {
                var heredocs = _fragments.GetFragments<HereDocFragment>(change.NewSpan.ToSpan());
                foreach (var item in heredocs)
                {
                    if (span.Length == 0)
                    {
                        span = item.Span.ToVsSpan();
                    }
                    else
                    {
                        int start = Math.Min(span.Start, item.Span.Start);
                        int end = Math.Max(span.End, item.Span.End);
                        span = Span.FromBounds(start, end);
                    }
                }
            }

            if (span.Length != 0)
            {
                RaiseClassificationChanged(new SnapshotSpan(_buffer.CurrentSnapshot, span));
            }
        }

        private void RaiseClassificationChanged(SnapshotSpan span)
        {
            ClassificationChanged?.Invoke(this, new ClassificationChangedEventArgs(span));
        }

        private static void Add(
            ref ValueList<ClassificationSpan> result,
            ITextSnapshot resultSnapshot,
            ITextVersion astVersion,
            Span astSpan,
            IClassificationType type)
        {
            // The span was recorded against astVersion, so it is tracked forward to the result
            // snapshot's version before it is added.
            var vsSpan = astSpan.TrackSpan(astVersion, resultSnapshot.Version);

            Add(ref result, resultSnapshot, vsSpan, type);
        }

        private static void Add(
            ref ValueList<ClassificationSpan> result,
            ITextSnapshot resultSnapshot,
            Span span,
            IClassificationType type)
        {
            // PCRE token kinds with no classification give null and are dropped here.
            if (type != null)
            {
                result.Add(new ClassificationSpan(new SnapshotSpan(resultSnapshot, span), type));
            }
        }

        private static void ClassifyPatternString(ref ValueList<ClassificationSpan> result, string pattern, ITextSnapshot snapshot, Span span)
        {
            var tokens = PcreToken.Tokenize(pattern);

            foreach (var token in tokens)
            {
                // Token offsets are relative to the pattern text, so the literal's start is added
                // to place them in the buffer; a token at 3 in a literal starting at 120 lands at
                // 123.
                Add(ref result, snapshot, new Span(token.Start + span.Start, token.Length), RegexClasification.GetClassification(token.Kind));
            }
        }

        private static bool IsStringLiteral(Tokens t)
        {
            // Covers both plain quoted strings and the string parts between interpolations or
            // inside heredoc bodies.
            return t == Tokens.T_CONSTANT_ENCAPSED_STRING || t == Tokens.T_ENCAPSED_AND_WHITESPACE;
        }

        /// <summary>
        /// Checks whether PHP token at <paramref name="index"/> is one of the PCRE tokens.
        /// </summary>
        /// <returns>true if yes, false otherwise.</returns>
        public static bool IsRegExToken(TokensBuffer tokens, int index, out int literalStart, out int literalEnd)
        {
            // Walks back over consecutive string tokens so offset ends on the token before the
            // run. If tokens[index] is not a string, offset stays equal to index and the method
            // returns false.
            int offset = index;

            // first token, i.e., literal start, defines the delimiters, according to PHP
            while (IsStringLiteral(tokens[offset].Token))
            {
                offset--;
            }

            literalStart = offset + 1;
            literalEnd = index;

            if (offset == index) // not a string literal
            {
                return false;
            }

            var delim = ReadOnlySpan<char>.Empty;
            if (tokens[offset].Token == Tokens.T_START_HEREDOC)
            {
                // Skips the three-character heredoc opener and trims quotes and line breaks to get
                // the bare label. literalStart then moves to the heredoc start token, so the
                // literal includes it, and offset steps back one more token.
                delim = tokens.GetText(tokens[offset].Span).AsSpan(3).Trim("<\"'\n\r".AsSpan());
                literalStart = offset--;
                // no check on proper closing of heredoc, it will be checked in the following loop
            }

            // The comparison is ordinal, so only these exact uppercase labels mark a heredoc as a
            // pattern on its own.
            bool isPatternHeredoc =
                delim.Equals("PCRE".AsSpan(), StringComparison.Ordinal) ||
                delim.Equals("PREG".AsSpan(), StringComparison.Ordinal) ||
                delim.Equals("REGEX".AsSpan(), StringComparison.Ordinal);

            // Other literals, including heredocs with other labels, must sit right after '('
            // (whitespace allowed) preceded by a T_STRING name found in s_pcreWithPattern.
            if (!isPatternHeredoc)
            {
                // opening bracket
                while (tokens[offset].IsWhitespace)
                {
                    offset--;
                }

                if (tokens[offset].Token != Tokens.T_LPAREN)
                    return false;

                // function name or ns prefix
                offset--;
                while (tokens[offset].IsWhitespace)
                {
                    offset--;
                }

                if (!(tokens[offset].Token == Tokens.T_STRING) ||
                    !(s_pcreWithPattern.Contains(new Name(tokens.GetText(tokens[offset].Span)))))
                {
                    return false;
                }
            }

            // include heredoc, concat and encapsed tokens int the literal
            while (IsStringLiteral(tokens[literalEnd + 1].Token))
            {
                literalEnd++;
            }
            
            // verify closing heredoc
            if (delim.Length != 0)
            {
                // For any heredoc, the token after the body must be the closing label, and it is
                // included in the literal's range.
                if (tokens[++literalEnd].Token != Tokens.T_END_HEREDOC)
                    return false;
            }
            else // verify PCRE delimiter
            {
                // Only non-heredoc literals get here; comments and whitespace after the literal
                // are skipped before the comma check.
                offset = literalEnd + 1;
                while (tokens[offset].IsWhitespace || tokens[offset].IsComment)
                {
                    offset++;
                }
                // Plain strings count only when the literal is the whole first argument: a comma
                // follows it, skipping whitespace and comments.
                if (tokens[offset].Token != Tokens.T_COMMA)
                {
                    // warning can be emited
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Gets list of classifications for the <paramref name="span"/>.
        /// </summary>
        /// <returns>List of spans with classification.</returns>
        public IList<ClassificationSpan> GetClassificationSpans(SnapshotSpan span)
        {
            var result = new ValueList<ClassificationSpan>();
            // Each token from the one at span start up to EOF or span end is tested. A multi-token
            // literal is tested again from each of its tokens.
            int index = _tokens.FindTokenAt(span.Span.Start);
            
            while (_tokens[index].Token != Tokens.EOF && _tokens[index].Span.Start < span.Span.End)
            {
                if (IsRegExToken(_tokens, index, out int start, out int end))
                {
                     // The literal's full extent, covering quotes or heredoc label lines, is
                     // passed as pattern text with its buffer position.
                     var literalspan  = Span.FromBounds(_tokens[start].Span.Start, _tokens[end].Span.End);
                     ClassifyPatternString(ref result, _tokens.GetText(literalspan.ToSpan()), span.Snapshot, literalspan);
                }
                index++;
            }
            
            return result.ToArray();
        }

        public void Dispose()
        {
            // Detaches the Changed handler attached in the constructor, so the buffer no longer
            // calls into this classifier.
            _buffer.Changed -= Buffer_Changed;
        }
    }
}
