using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Renvilia.PHP.ControlFlow;
using Renvilia.PHP.Errors;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Text;
using Renvilia.Text.Snapshot;

namespace Renvilia.PHP.CodeSense.Parser
{
    public readonly struct TokenInfo
    {
        public readonly Tokens Token;
        public readonly Span Span;

        public readonly int Line;
        public readonly TokenCategory Category;

        public TokenInfo(Tokens token, TokenCategory category, Span span, int line)
        {
            Token = token;
            Category = category;
            Span = span;
            Line = line;
        }

        /// <summary>
        /// The span is relative to the line being lexed; adding the line start gives an absolute
        /// position in the document.
        /// </summary>
        internal TokenInfo(Tokens token, TokenCategory category, Span span, int offset, int line) :
            this(token, category, new Span(span.Start + offset, span.Length), line)
        { }

        internal TokenInfo(Tokens token, TokenCategory category, int start, int length, int line) :
            this(token, category, new Span(start, length), line)
        { }

        public bool IsWhitespace => this.Category == TokenCategory.WhiteSpace;

        public bool IsComment => this.Category == TokenCategory.Comment || this.Category == TokenCategory.LineComment;
    }

    class TokensCacheChangeEventArgs : EventArgs
    {
        /// <summary>
        /// Gets the number of cached tokens.
        /// </summary>
        public int TokensCachedCount { get; set; }
    }

    static class TokenInfoExtensions
    {
        public static ISourceToken AsSourceToken(this TokenInfo t)
        {
            return new SourceToken(t.Token, t.Span, t.Line, t.Category);
        }

        public static ISourceToken[] AsSourceTokens(this TokenInfo[] toks)
        {
            return AsSourceTokens(toks.AsSpan());
        }

        public static ISourceToken[] AsSourceTokens(this ReadOnlySpan<TokenInfo> toks)
        {
            // Converts every token to a new source token instance.
            return toks.SelectToArray(s_asSourceToken);
        }

        public static readonly Func<TokenInfo, ISourceToken> s_asSourceToken = AsSourceToken;
    }

    public class TokensBuffer : IReadOnlyList<TokenInfo>, ISourceTokenProvider
    {
        #region Lexer

        private sealed class ReinterpretingTokenizer : ReinterpretingLexer<Lexer, TokenCategory>
        {
            public ReinterpretingTokenizer(Lexer provider, LanguageFeatures language = LanguageFeatures.Php80)
                : base(provider, language)
            {
            }

            protected override TokenCategory ResolveTokenData(Tokens t)
            {
                return GetTokenCategory2(t, Current.Token, this._provider);
            }

            public bool TryGetNextToken(out Tokens token)
            {
                token = (Tokens)((ITokenProvider<SemanticValueType, Span>)this).GetNextToken();
                return token != Tokens.EOF;
            }
        }

        #endregion

        #region EOLState

        /// <summary>
        /// The lexer state saved at the end of a line, together with how many tokens exist before
        /// the next line, lets lexing resume at any line boundary without starting over.
        /// </summary>
        readonly struct EOLState
        {
            public readonly Lexer.CompressedState State;  // The lexer state at the start of the line
            public readonly int NextTokenIndex;           // The index of the next token to be reconstructed

            public EOLState(Lexer.CompressedState state, int nextTokenIndex)
            {
                this.State = state;
                this.NextTokenIndex = nextTokenIndex;
            }
        }

        #endregion

        #region Fields & Properties

        /// <summary>
        /// The file.
        /// </summary>
        private ITextSnap _snapshot;

        private LanguageFeatures _features;

        /// <summary>
        /// The list of tokens.
        /// </summary>
        private TokenInfo[] _tokens = EmptyArray<TokenInfo>.Instance;

        /// <summary>
        /// The lexer states at the start of each line.
        /// </summary>
        private EOLState[] _states = EmptyArray<EOLState>.Instance;

        /// <summary>
        /// Length of valid are of <see cref="_tokens"/> in elements.
        /// </summary>
        private int _length;

        /// <summary>
        /// Number of lines that have been already (at least partially) lexed.
        /// The line at index _linesCount - 1 can be only partially lexed.
        /// </summary>
        private int _linesCount;

        protected virtual Lexer.LexicalStates InitialState => Lexer.LexicalStates.INITIAL;

        public LanguageFeatures LanguageFeatures
        {
            get => _features;
            set
            {
                if (_features != value)
                {
                    _features = value;
                    // Any change in language features can change how the text splits into tokens,
                    // so the whole cache is dropped.
                    this.Invalidate(0, _snapshot);
                }
            }
        }

        internal event EventHandler<TokensCacheChangeEventArgs> TokensCacheChanged;

        private void FireTokensCacheChanged()
        {
            this.TokensCacheChanged?.Invoke(this, new TokensCacheChangeEventArgs { TokensCachedCount = this._length });
        }

        #endregion

        #region Construction

        /// <summary>
        /// Performs initialization on the token container.
        /// </summary>
        public TokensBuffer(ITextSnap source, LanguageFeatures features = LanguageFeatures.Php80)
        {
            this._snapshot = source ?? throw new ArgumentNullException(nameof(source));
            _features = features;
        }

        #endregion

        #region Access to tokens

        /// <summary>
        /// Gets the underlaying <see cref="ITextSnap"/>.
        /// </summary>
        public ITextSnap Source => _snapshot;

        /// <summary>
        /// Gets document as string, <c>null</c> in case of an error.
        /// </summary>
        public string GetText() => _snapshot.GetText();

        /// <summary>
        /// Gets substring of the text covered by given source span.
        /// </summary>
        /// <param name="span">Span of the source substring.</param>
        /// <returns>Text covered by <c><paramref name="span"/></c>.</returns>
        public string GetText(Span span)
        {
            return _snapshot.GetText(span);
        }

        /// <summary>
        /// Gets substring of the text covered by given source span.
        /// </summary>
        /// <param name="span">Span of the source substring.</param>
        /// <returns>Text covered by <c><paramref name="span"/></c>.</returns>
        public ReadOnlySpan<char> GetTextAsSpan(Span span)
        {
            return _snapshot.GetTextAsSpan(span);
        }

        /// <summary>
        /// Gets index of token containing given position.
        /// Does not tokenize.
        /// </summary>
        /// <param name="position">Position in the source.</param>
        /// <returns>Index of token. Value can be greater than <see cref="Count"/> in case the buffer has not been yet tokenized to the end.</returns>
        /// <remarks>When <c><paramref name="position"/> == Source.TextLength</c>, <see cref="Count"/> is returned.</remarks>
        int FindTokenIndex(int position)
        {
            // At position zero or with an empty cache the answer is always the first index,
            // without searching.
            if (position == 0 || _length == 0)
            {
                return 0;
            }

            // binary search
            var tokens = this._tokens;
            int start = 0, end = _length - 1;

            while (start <= end)
            {
                // Binary search relies on the token spans being sorted and not overlapping.
                int i = (start + end) >> 1;

                var span = tokens[i].Span;
                if (position < span.Start)
                {
                    // token.Start > position
                    end = i - 1;
                }
                else if (position >= span.End)
                {
                    // token.End <= position
                    start = i + 1;
                }
                else
                {
                    start = i;
                    break;
                }
            }

            // upper bound
            if (start >= this._length)
            {
                return this._length - 1;
            }
            else
            {
                return start;
            }
        }

        /// <summary>
        /// Gets index of token containing given position.
        /// </summary>
        /// <param name="position">Position in the source.</param>
        /// <returns>Index of token.</returns>
        /// <remarks>When <c><paramref name="position"/> == Source.TextLength</c>, <see cref="Count"/> is returned.</remarks>
        public int FindTokenAt(int position)
        {
            this.Tokenize(position);
            return this.FindTokenIndex(position);
        }

        /// <summary>
        /// Gets index of the first non-whitespace token at or before <paramref name="position"/> in the source.
        /// </summary>
        /// <param name="position">Absolute position in the source.</param>
        /// <returns>Index of the token.</returns>
        /// <remarks>When returned index is invalid, <c>-1</c> is returned.</remarks>
        public int FindNonWhiteTokenAt(int position)
        {
            this.Tokenize(position);

            int token_index = this.FindTokenAt(position);
            if (token_index > 0)
            {
                switch (this[token_index].Category)
                {
                    // Whitespace or comment followed by specific token at given position:
                    case TokenCategory.Comment:
                    case TokenCategory.WhiteSpace:
                    case TokenCategory.Operator:
                        // A position at the start of one of these tokens belongs to the token
                        // ending there, so the previous index is returned.
                        if (this[token_index].Span.Start == position) // NOTE: condition is a workaround, {...} is P{o}int
                            --token_index;
                        break;
                    default:
                        break;
                }
            }

            return token_index;
        }

        /// <summary>
        /// Invalidates the token list after the shift has been applied to the source text.
        /// </summary>
        /// <param name="from">The absolute position of the first changed character in the source.</param>
        /// <param name="new_snapshot">The new snapshot of the text file after the shift has been applied.</param>
        /// <remarks>
        /// Removes all tokens whose end is at or after the shift starting point,
        /// shifts the remaining positions of tokens after <paramref name="from"/>,
        /// and sets the number of tokens cached to zero.
        /// </remarks>
        public void Invalidate(int from, ITextSnap new_snapshot)
        {
            _snapshot = new_snapshot ?? throw new ArgumentNullException(nameof(new_snapshot));

            if (_length == 0)
            {
                this._linesCount = 0;
                return;
            }

            // An edit that starts after the end of the last cached token leaves every token
            // intact.
            if (from > _tokens[_length - 1].Span.End)
            {
                // tokens were not affected
                // do not invalidate
                return;
            }

            // An edit at the start, or a now empty document, drops the whole cache.
            if (from <= 0 || new_snapshot.TextLength == 0)
            {
                this._linesCount = 0;
                this._length = 0;
            }
            else
            {
                // The position is clamped to the old text length, so an edit past the end is
                // measured from the last character.
                if (from > this.Source.TextLength)
                {
                    // consider the start of the EOF just after the last_character (line number can be greater than the number of the lines)
                    from = this.Source.TextLength;
                }

                // Lexing resumes from the line containing the character just before the edit, and
                // never from a later line than already lexed.
                this._linesCount = Math.Min(this._linesCount, TextUtils.GetLineFromPosition(this.Source, from - 1));
                // Tokens from the one that contains the character before the edit onwards are
                // discarded, since the edit may extend that token.
                this._length = this.FindTokenIndex(from - 1); // -1: the last character before the change can become a part of a token
            }

            FireTokensCacheChanged();
        }

        /// <summary>
        /// Gets the array segment of tokens intersecting the given substring.
        /// </summary>
        /// <param name="span">The source substring.</param>
        /// <returns>Segment of the token list.</returns>
        public ReadOnlySpan<TokenInfo> GetTokens(Span span)
        {
            this.Tokenize(span.End);

            var tokens = this._tokens;
            var index = this.FindTokenIndex(span.Start);
            // An empty result is returned when the span starts after the last cached token.
            if (tokens.IsEmpty() || span.Start >= tokens[index].Span.End)
            {
                return ReadOnlySpan<TokenInfo>.Empty;
            }

            int end_index = index;
            // Scans forward over every token that starts before the end of the span; the range is
            // half-open.
            while (end_index < this._length && tokens[end_index].Span.Start < span.End)
                end_index++;

            return tokens.AsSpan(index, end_index - index);
        }

        #endregion

        // Tokenization

        private void Tokenize()
        {
            this.Tokenize(this._snapshot.TextLength);
        }

        private static TokenCategory GetTokenCategory2(Tokens token, Tokens previousToken, Lexer lexer)
        {
            var category = token.GetTokenCategory(lexer);
            if (category == TokenCategory.Comment)
            {
                var text = lexer.TokenTextSpan;

                // Single-line comments
                if (text.Length > 0 &&
                    // Hash (#) comments
                    (text[0] == '#' ||
                        // Slash-slash (//) comments
                        (text.Length > 1 && text[0] == '/' && text[1] == '/')))
                {
                    category = TokenCategory.LineComment;
                }
            }
            else if (category == TokenCategory.Identifier && token == Tokens.T_STRING)
            {
                var tknlen = lexer.TokenLength;
                // Checking the token length first avoids comparing text for most identifiers.
                if (tknlen == 4)
                {
                    // true | null
                    if (lexer.TokenTextSpan.Equals("true".AsSpan(), StringComparison.OrdinalIgnoreCase) || lexer.TokenTextSpan.Equals("null".AsSpan(), StringComparison.OrdinalIgnoreCase))
                        return TokenCategory.Keyword;
                }
                else if (tknlen == 5)
                {
                    // false
                    if (lexer.TokenTextSpan.Equals("false".AsSpan(), StringComparison.OrdinalIgnoreCase))
                        return TokenCategory.Keyword;
                }
            }
            else
            {
                // A string token directly after a namespace separator is shown as an enum
                // constant.
                if (category == TokenCategory.String && token == Tokens.T_STRING && previousToken == Tokens.T_NS_SEPARATOR)
                {
                    return TokenCategory.EnumConstant;
                }

                if (category == TokenCategory.VariableName && lexer.TokenLength == 5 && lexer.TokenTextSpan.Equals("$this".AsSpan(), StringComparison.Ordinal))
                {
                    return TokenCategory.Keyword;
                }
            }

            return category;
        }

        /// <summary>
		/// Tokenizes the source file to given position.
		/// </summary>
		/// <param name="endPos">Absolute position in the source file to be lexed.</param>
		/// <param name="endToken">Internal parameter. Index of token to be obtained if available.</param>
		private void Tokenize(int endPos, int endToken = Int32.MaxValue)
        {
            // No lexing is needed when the requested index is already cached, or when the last
            // cached token ends after endPos.
            if (endPos < 0 || endToken < _length || (_length != 0 && _tokens[_length - 1].Span.End > endPos))
            {
                // nothing to do
                return;
            }

            // A single lexer is reused for every line; it is re-initialised on each line's text.
            var lexer = new Lexer(string.Empty.AsMemory(), null, null, _features);

            int end_pos = endPos;
            string text = _snapshot.GetText();
            for (int i = this._linesCount; i <= _snapshot.LineBreaks.Count; i++)
            {
                var line = TextUtils.GetLineSpan(_snapshot, i);

                // Stops once a line begins more than 64 characters after the requested position,
                // so enough tokens follow it.
                if (end_pos < line.Start - 64 /* max possible smartExtent */)
                {
                    // there is enough tokens after the requested position to check for extension:
                    break;
                }

                lexer.Initialize(text.AsMemory(line.Start, line.Length), InitialState);

                var token_index = 0;
                // initialize the lexer
                if (i > 0)
                {
                    // The state saved for the previous line restores any multi-line construct
                    // (string, comment, heredoc) that is still open.
                    var eol_state = this._states[i - 1];
                    lexer.RestoreCompressedState(eol_state.State);
                    token_index = eol_state.NextTokenIndex;
                }

                // create line-based tokenizer
                var tokenizer = new ReinterpretingTokenizer(lexer, _features);
                while (tokenizer.TryGetNextToken(out var t))
                {
                    var tsnap = tokenizer.Current;

                    if (t == Tokens.T_OPEN_TAG)
                    {
                        // An open tag token can carry trailing whitespace; it is split into the
                        // tag and a separate whitespace token.
                        TokenizeOpenTag(ref _tokens, ref token_index, tsnap, line.Start, i);
                    }
                    else
                    {
                        ResizeAndSet(ref _tokens, token_index++, new TokenInfo(t, tsnap.Data, tsnap.TokenPosition, line.Start, i));
                    }
                }

                // remember the lexer state:
                ResizeAndSet(ref _states, i, new EOLState(lexer.GetCompressedState(), token_index));

                // all tokens are valid
                this._length = token_index;
                this._linesCount = i + 1; // i can be one-off in a multiline token

                // we can exit if there is at least one token after the requested one
                if (endToken < this._length)
                    break;
            }

            lexer.Dispose();

            FireTokensCacheChanged();
        }

        private static void TokenizeOpenTag(ref TokenInfo[] tokens, ref int index, ReinterpretingLexer<Lexer, TokenCategory>.TokenSnapshot token, int offset, int line)
        {
            var _text = token.TokenSource.Span;
            var _globalPosition = token.TokenPosition;
            // For example, an open tag followed by a space and a newline gives a 5-character tag
            // plus a 2-character whitespace token.
            var textTrimmed = _text.TrimEnd();
            var wsLength = _text.Length - textTrimmed.Length;

            // '<?php' or '<?='
            ResizeAndSet(ref tokens, index++, new TokenInfo(Tokens.T_OPEN_TAG, TokenCategory.Html, _globalPosition.Start + offset, textTrimmed.Length, line));

            // remaining whitespace if any
            if (wsLength != 0)
            {
                ResizeAndSet(ref tokens, index++, new TokenInfo(Tokens.T_WHITESPACE, TokenCategory.WhiteSpace, _globalPosition.Start + offset + textTrimmed.Length, wsLength, line));
            }
        }

        /// <summary>
        /// Ensures <paramref name="arr"/> nas at least the specified length, and set the element.
        /// </summary>
        private static void ResizeAndSet<T>(ref T[] arr, int index, T item)
        {
            var tokens = arr;
            if (tokens.Length <= index)
            {
                // resize (2^x)
                var newlength = Math.Max(tokens.Length * 2, 1 << 4);
                var tmp = new T[newlength];
                Array.Copy(tokens, tmp, tokens.Length);
                tokens = arr = tmp;
            }

            tokens[index] = item;
        }

        #region IReadOnlyList<TokenInfo>

        public TokenInfo this[int index]
        {
            get
            {
                // Lexes only until the requested index is available, not the whole document.
                this.Tokenize(int.MaxValue, index);
                if (index >= 0 && index < _length) return _tokens[index];
                // An out-of-range index returns an EOF token with an invalid span instead of
                // throwing; the line is -1 for a negative index.
                return new TokenInfo(Tokens.EOF, TokenCategory.Unknown, Span.Invalid, index < 0 ? -1 : _linesCount);
            }
        }

        public int Count
        {
            get
            {
                // Count lexes the whole document before returning.
                this.Tokenize();
                return _length;
            }
        }

        public IEnumerator<TokenInfo> GetEnumerator()
        {
            this.Tokenize();
            return _tokens.Take(_length).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() => this.GetEnumerator();

        #endregion

        #region ISourceTokenProvider

        ISourceToken ISourceTokenProvider.GetTokenAt(Span span, Tokens predicate, ISourceToken @default)
        {
            var tokens = this.GetTokens(span);
            foreach (var t in tokens)
            {
                if (t.Token == predicate) return t.AsSourceToken();
            }

            return @default;
        }

        IEnumerable<ISourceToken> ISourceTokenProvider.GetTokens(Span span)
        {
            return this.GetTokens(span).AsSourceTokens();
        }

        IEnumerable<ISourceToken> ISourceTokenProvider.GetTokens(Span span, Func<ISourceToken, bool> predicate, IEnumerable<ISourceToken> @default)
        {
            var all = this.GetTokens(span).AsSourceTokens();
            if (all.Length != 0)
                return @predicate == null ? (IEnumerable<ISourceToken>)all : all.Where(predicate);
            return @default;
        }

        string ISourceTokenProvider.GetTokenText(ISourceToken token, string @default)
        {
            // The text is read only when the token span is valid and lies within the current text;
            // otherwise the default is returned.
            return token != null && token.Span.IsValid && token.Span.End <= this.Source.TextLength
                ? this.GetText(token.Span)
                : @default;
        }

        #endregion
    }
}
