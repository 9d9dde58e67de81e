/*
 * Keeps one cache per text buffer of Twig lexer tokens and lexer errors for the latest snapshot,
 * lexing again only when a different snapshot is requested. Buffer edits record the earliest
 * changed offset in _dirtyFrom. Update then resumes lexing from a lexer state saved on every tenth
 * token before that offset, or starts over from the beginning. Lookups go through a span-based
 * binary search over the token or error list. Each public query calls Update first, so results
 * always match the snapshot passed in.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Renvilia.PHP.Errors;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Text;
using Renvilia.Twig.Parser;
using Renvilia.Twig.Parser.Errors;
using Renvilia.VisualStudio.Editor.Htmlx;
using Renvilia.VisualStudio.Twig.Common;
using Renvilia.VisualStudio.Twig.Errors;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Utilities;

namespace Renvilia.VisualStudio.Twig.Code
{
    /// <summary>
    /// Represents a token in both VS and Php terms.
    /// </summary>
    [StructLayout(LayoutKind.Auto)]
    public struct TwigToken
    {
        public readonly TwigTokens Token;
        public readonly Microsoft.VisualStudio.Text.Span Position;
        public readonly SemanticValueType Value;
        public readonly string Text;
        /// <summary>
        /// Non-null only on tokens whose list index was a multiple of _stateCount when added;
        /// Update resumes the lexer from these saved states.
        /// </summary>
        public readonly TwigLexerState<TwigLexer.LexicalStates>? State;

        /// <summary>
        /// Gets value indicating whether this instance of token is marked as a delimiter with whitespaces. (e.g. operations <c>, * ()</c>).
        /// </summary>
        public bool IsDelimiterOperatorWhitespace
        {
            get
            {
                switch (this.Token)
                {
                    //delimiters (e.g. operators)
                    case TwigEditorTokens.T_PERCENT:
                    case TwigTokens.T_LPAREN:
                    case TwigTokens.T_RPAREN:
                    case TwigEditorTokens.T_STAR:
                    case TwigEditorTokens.T_PLUS:
                    case TwigTokens.T_COMMA:
                    case TwigEditorTokens.T_MINUS:
                    case TwigTokens.T_DOT:
                    case TwigEditorTokens.T_SLASH:
                    case TwigTokens.T_COLON:
                    case TwigEditorTokens.T_LT:
                    case TwigEditorTokens.T_ASSIGN:
                    case TwigEditorTokens.T_GT:
                    case TwigTokens.T_QUESTION:
                    case TwigTokens.T_LBRACKET:
                    case TwigTokens.T_RBRACKET:
                        return true;
                }

                // braces and the operators following them
                if (this.Token >= TwigTokens.T_LBRACE && this.Token <= TwigTokens.T_LBRACE + 24)
                    return true;

                // Any token that counts as a whitespace delimiter also counts as an operator
                // delimiter.
                return this.IsDelimiterWhitespace;
            }
        }

        /// <summary>
        /// Gets value indicating whether this instance of token is marked as a whitespace delimiter.
        /// </summary>
        public bool IsDelimiterWhitespace
        {
            get
            {
                switch (this.Token)
                {
                    case TwigEditorTokens.T_BLOCK_START:
                    case TwigEditorTokens.T_BLOCK_END:
                    case TwigEditorTokens.T_VARIABLE_START:
                    case TwigEditorTokens.T_VARIABLE_END:
                    case TwigEditorTokens.T_COMMENT_START:
                    case TwigEditorTokens.T_COMMENT_END:
                    case TwigEditorTokens.T_EOL:
                        return true;
                }
                return false;
            }
        }

        public TwigToken(TwigTokens token, Microsoft.VisualStudio.Text.Span position, string text, SemanticValueType value, TwigLexerState<TwigLexer.LexicalStates>? state)
        {
            this.Token = token;
            this.Position = position;
            this.Text = text;
            this.Value = value;
            this.State = state;
        }
    }

    /// <summary>
    /// This class contains Twig tokens for given snap shot.
    /// </summary>
    public class TwigTokenCache : ITokenCache<TwigToken>, IErrorCache<Renvilia.Twig.Parser.Errors.TwigErrorInstance>
    {
        #region Construction

        /// <summary>
        /// The buffer's property bag holds one cache per buffer, so every caller shares the same
        /// token list and edit tracking.
        /// </summary>
        public static TwigTokenCache GetInstance(ITextBuffer buffer)
        {
            return buffer.Properties.GetOrCreateSingletonProperty(typeof(TwigTokenCache),
                () => new TwigTokenCache(buffer));
        }

        /// <summary>
        /// Tokens sorted by start offset in full-snapshot coordinates; GetTokens hands out this
        /// live list rather than a copy.
        /// </summary>
        List<TwigToken>/*!*/
            _tokens = new List<TwigToken>();

        /// <summary>
        /// Starts as the shared empty array and is replaced by the sink's error list after each
        /// lex.
        /// </summary>
        IList<TwigErrorInstance/*!*/>/*!*/_errors = EmptyArray<TwigErrorInstance>.Instance;
        /// <summary>
        /// Snapshot the cached tokens and errors belong to; Update compares it by reference to
        /// decide whether to lex again.
        /// </summary>
        ITextSnapshot _currentVersion;
        /// <summary>
        /// Earliest offset changed since _currentVersion, or 0 when the whole text must be lexed
        /// again.
        /// </summary>
        int _dirtyFrom;

        /// <summary>
        /// Spacing of saved lexer states: tokens at indices 0, 10, 20 and so on carry one.
        /// </summary>
        const int
            _stateCount = 10;

        #region ITokenCache

        /// <summary>
        /// Gives BinarySearch a comparable span; items of other types get Span.Invalid.
        /// </summary>
        private Renvilia.PHP.Text.Span GetPosition(object item)
        {
            if (item is TwigToken t)
                return EngineUtils.ToPhpSpan(t.Position);
            if (item is Renvilia.VisualStudio.Editor.Htmlx.ErrorInstance e)
                return e.Span;

            return Renvilia.PHP.Text.Span.Invalid;
        }

        /// <summary>
        /// Returns the index of the item containing position, or, once the range narrows to one
        /// item, that item even if position falls in a gap. Example: spans [0,3) and [5,8) searched
        /// for 4 give index 1. A position before the first span, or an empty list, gives -1.
        /// </summary>
        int BinarySearch<T>(IList<T> list, int position)
        {
            if (list.Count > 0)
            {
                int start = 0, end = list.Count - 1;

                while (start < end)
                {
                    int i = ((start + end) / 2);
                    var item = list[i];
                    var span = GetPosition(item);

                    if (span.Contains(position))
                        return i;
                    else if (position < span.Start)
                        end = i - 1;
                    else if (position < span.End)
                        throw new InvalidOperationException();
                    else
                        start = i + 1;
                }

                return (start == end) ? start : -1;
            }
            return -1;
        }

        private void Update(ITextSnapshot snapshot)
        {
            // Serializes lexing so concurrent queries cannot interleave changes to _tokens.
            lock (this)
            {
                if (object.ReferenceEquals(snapshot, _currentVersion) == false)
                {
                    string phpText = snapshot.GetText();

                    var errors = new TwigErrorSink();

                    var lexer = new global::Renvilia.Twig.Parser.TwigLexer(new StringReader(phpText), errors);

                    // index of token at {_dirtyfrom} - 1: a token ending where the edit starts may be extended by it
                    int dirtyfrom = BinarySearch(_tokens, this._dirtyFrom - 1);
                    // Saved lexer states live only on indices that are multiples of _stateCount,
                    // so stepping down to the nearest such index below the dirty token lands on a
                    // token that carries one. Example: dirty token index 27 becomes 20.
                    dirtyfrom -= (dirtyfrom - 1) % _stateCount + 1; // indices which store state
                    // Example: _dirtyFrom 0 searches for -1, which yields -1 and then 0 after the
                    // step, so the lexer restarts from scratch. An index already on a multiple,
                    // such as 20, steps down to 10.
                    if (dirtyfrom > 0 && _tokens[dirtyfrom].State is TwigLexerState<TwigLexer.LexicalStates> state) // remove dirty tokens and initialize lexer in once of previous states
                    {
                        // Lexing resumes at the saved position only while it lies inside the new
                        // text; otherwise everything is lexed again.
                        int pos = state.PositionShift;
                        if (pos < snapshot.Length)
                        {
                            lexer.Initialize(
                                new StringReader(snapshot.GetText(pos, snapshot.Length - pos)),
                                _tokens[dirtyfrom].State.Value);

                            // Keeps the state-bearing token and discards everything after it.
                            _tokens.RemoveRange(dirtyfrom + 1, _tokens.Count - dirtyfrom - 1);
                        }
                        else
                        {
                            _tokens.Clear();
                        }
                    }
                    else
                    {
                        _tokens.Clear();
                    }

                    TwigTokens tt;
                    // Loops until the lexer returns token 0.
                    while ((tt = (TwigTokens)lexer.GetNextToken()) != 0)
                    {
                        var span = lexer.TokenPosition;

                        // Skips line ends and empty or invalid spans, so the list holds only
                        // visible tokens with real text.
                        if (tt != TwigEditorTokens.T_EOL && span.IsValid && span.Length > 0 && span.Start >= 0)
                        {
                            // Count before Add equals the new token's index, so a state is stored
                            // exactly at multiples of _stateCount.
                            this._tokens.Add(new TwigToken(
                                tt,
                                span.ToVsSpan(),
                                phpText.Substring(span.Start, span.Length),
                                lexer.TokenValue,
                                (_tokens.Count % _stateCount == 0) ? new TwigLexerState<TwigLexer.LexicalStates>?(lexer.CompleteState) : null));
                        }
                    }

                    // When the text ends in raw data, an echo token spanning offset 0 up to that
                    // raw data is inserted just before it.
                    if (_tokens.Count != 0 && _tokens[_tokens.Count - 1].Token == TwigEditorTokens.T_RAW_DATA)
                    {
                        var fakesp = Microsoft.VisualStudio.Text.Span.FromBounds(0, _tokens[_tokens.Count - 1].Position.Start);
                        _tokens.Insert(_tokens.Count - 1, new TwigToken(TwigEditorTokens.T_ECHO, fakesp, phpText.Substring(fakesp.Start, fakesp.Length), default, _tokens.Count % _stateCount == 0 ? new TwigLexerState<TwigLexer.LexicalStates>?(lexer.CompleteState) : null));
                    }

                    // Reset so the next edit against this snapshot starts a new dirty range.
                    _errors = errors.Errors;
                    _currentVersion = snapshot;
                    _dirtyFrom = 0;
                }
            }
        }

        /// <summary>
        /// Get copy of token list.
        /// </summary>
        public TwigToken[] GetTokensCopy(ITextSnapshot snapshot)
        {
            // Unlike GetTokens, the array stays valid after later updates replace the list
            // contents.
            return this.GetTokens(snapshot).ToArray();
        }

        /// <summary>
        /// Get token list (readonly)
        /// </summary>
        public IList<TwigToken> GetTokens(ITextSnapshot snapshot)
        {
            // The returned list is the cache's own, and the next Update for a newer snapshot
            // modifies it.
            Update(snapshot);
            return _tokens;
        }

        /// <summary>
        /// Get token which should be preferred at position {point}.
        /// </summary>
        public TwigToken? GetPreferedToken(SnapshotPoint point)
        {
            Update(point.Snapshot);

            var index = this.BinarySearch(_tokens, point.Position);
            if (index >= 0)
            { // the token we got is { aa } so we should prefer { to the right token because of the $}
                var result_token = _tokens[index];
                if (index > 0)
                {
                    // At the boundary before a closing delimiter, prefer the token ending there.
                    // Example: in "{% if x %}" with the caret right after x, this returns x rather
                    // than %}.
                    if (result_token.Position.Start == point.Position)
                    {
                        if (result_token.Token == TwigEditorTokens.T_COMMENT_END || result_token.Token == TwigEditorTokens.T_BLOCK_END)
                        {
                            if (_tokens[index - 1].Position.ContainsInclusive(point.Position))
                            {
                                return _tokens[index - 1];
                            }
                        }
                    }
                }
                return result_token;
            }

            return null;
        }

        public IList<TwigToken> GetTokens(SnapshotSpan position)
        {
            Update(position.Snapshot);

            int si = this.BinarySearch(_tokens, position.Start);
            if (si >= 0)
            {
                // The last covered character is End - 1; an empty span makes ei fall before si and
                // yields the empty array.
                int ei = this.BinarySearch(_tokens, position.End.Position - 1);
                // The segment covers si through ei, the token containing the last position of the
                // span.
                if (ei >= si)
                {
                    return new IListSegment<TwigToken>(_tokens, si, ei - si + 1);
                }
            }

            return Renvilia.PHP.Syntax.EmptyArray<TwigToken>.Instance;
        }
        #endregion

        #region IErrorCache

        /// <summary>
        /// Get error list for the current snapshot.
        /// </summary>
        public IList<TwigErrorInstance> GetErrors(ITextSnapshot snapshot)
        {
            Update(snapshot);
            return _errors;
        }

        /// <summary>
        /// Get list of errors at specific <paramref name="position"/> (OrderedByStart)
        /// </summary>
        /// <returns>Errors sorted by <see cref="Renvilia.PHP.Text.Span.Start"/>.</returns>
        public IList<TwigErrorInstance> GetErrors(SnapshotSpan position)
        {
            Update(position.Snapshot);

            // The segment starts at si, clamped to 0, and holds ei - si errors, so the error found
            // at the span's end is excluded.
            int si = this.BinarySearch(_errors, position.Start);
            int ei = this.BinarySearch(_errors, position.End);

            return new IListSegment<TwigErrorInstance>(_errors, Math.Max(0, si), ei - si);
        }

        #endregion

        #endregion

        /// <summary>
        /// Subscribes immediately so edits made after creation mark the cache dirty before the next
        /// query.
        /// </summary>
        public TwigTokenCache(ITextBuffer/*!*/buffer)
        {
            buffer.Changed += Buffer_Changed;
        }

        private void Buffer_Changed(object sender, Microsoft.VisualStudio.Text.TextContentChangedEventArgs e)
        {
            // If the edit starts from the cached snapshot, the old mark is ignored and the change
            // start becomes the new mark. If further edits have piled up, the smallest start is
            // kept. An edit with no changes forces a full lex with 0.
            if (sender is ITextBuffer)
                _dirtyFrom = Math.Min(object.ReferenceEquals(e.Before, _currentVersion) ? int.MaxValue : _dirtyFrom, (e.Changes.Count != 0) ? /*range*/ e.Changes.Min(c => c.OldSpan.Start) : 0);
        }
    }
}
