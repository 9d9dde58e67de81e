/*
 * Turns the whole text of a Twig template into integer token codes, one token per GetNextToken
 * call, with each token's span shifted by a fixed offset. A current lexical state plus a stack of
 * outer states picks the scanner for each call: template text, comments, verbatim text, string
 * parts, or the expression scanner that output tags, block tags and string interpolations share.
 * Some state outlives a single token and is kept in fields: the open brackets decide whether a
 * closing brace ends a tag, two flags carry a closer's whitespace control to the next text, and
 * the last non-whitespace token changes how a word or number after a dot is read. ReportError
 * builds a syntax message for the current token, and CompleteState and Initialize let lexing
 * restart on another chunk at an offset.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Renvilia.PHP.Errors;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Text;

namespace Renvilia.Twig.Parser
{
    /// <summary>
    /// Splits a Twig template into <see cref="TwigTokens"/>. Every character is in a token: text between
    /// tags (<see cref="TwigTokens.TEXT_TYPE"/>), the tag delimiters, whitespace and comments inside tags
    /// (which <see cref="CompliantTwigLexer"/> hides from the parser), names, keywords, operators,
    /// numbers and strings. Whitespace control (<c>{{-</c>, <c>-%}</c> ...) trims the text next to the tag,
    /// and the first newline after a block or comment tag is dropped, as Twig does.
    /// </summary>
    public class TwigLexer : ILineTokensProvider<SemanticValueType, Span, TwigLexer.LexicalStates>
    {
        /// <summary>
        /// NextToken sends ST_START to LexText, ST_COMMENT to LexComment, ST_RAW to LexRaw and
        /// ST_STRING to LexStringPart; ST_VAR, ST_BLOCK and ST_INTERPOLATION all fall to
        /// LexExpression, which tells them apart only where tag ends are checked.
        /// </summary>
        public enum LexicalStates
        {
            /// <summary>Template text.</summary>
            ST_START,
            /// <summary>Inside <c>{{ }}</c>.</summary>
            ST_VAR,
            /// <summary>Inside <c>{% %}</c>.</summary>
            ST_BLOCK,
            /// <summary>Inside <c>{# #}</c>.</summary>
            ST_COMMENT,
            /// <summary>Inside a double-quoted string that has interpolations.</summary>
            ST_STRING,
            /// <summary>Inside <c>#{ }</c> of a string.</summary>
            ST_INTERPOLATION,
            /// <summary>Inside <c>{% verbatim %}</c>.</summary>
            ST_RAW,
        }

        /// <summary>
        /// Looked up only in LexName, and only when the previous non-whitespace token is not a dot.
        /// The three b- entries can match because LexName first widens the word "b" to "b-and",
        /// "b-or" or "b-xor"; "starts" and "ends" are absent because LexName handles them before
        /// this lookup.
        /// </summary>
        private static readonly Dictionary<string, TwigTokens> s_keywords = new Dictionary<string, TwigTokens>
        {
            { "true", TwigTokens.TRUE_TYPE }, { "false", TwigTokens.FALSE_TYPE }, { "none", TwigTokens.NONE_TYPE }, { "null", TwigTokens.NULL_TYPE },
            { "_self", TwigTokens.SELF_TYPE }, { "_context", TwigTokens.CONTEXT_TYPE }, { "_charset", TwigTokens.CHARSET_TYPE },
            { "even", TwigTokens.EVEN_TYPE }, { "odd", TwigTokens.ODD_TYPE }, { "defined", TwigTokens.DEFINED_TYPE }, { "constant", TwigTokens.CONSTANT_TYPE },
            { "empty", TwigTokens.EMPTY_TYPE }, { "divisible", TwigTokens.DIVISIBLE_TYPE }, { "by", TwigTokens.BY_TYPE }, { "same", TwigTokens.SAME_TYPE },
            { "as", TwigTokens.AS_TYPE }, { "iterable", TwigTokens.ITERABLE_TYPE },
            { "for", TwigTokens.FOR_TYPE }, { "endfor", TwigTokens.ENDFOR_TYPE }, { "if", TwigTokens.IF_TYPE }, { "endif", TwigTokens.ENDIF_TYPE },
            { "else", TwigTokens.ELSE_TYPE }, { "elseif", TwigTokens.ELSEIF_TYPE }, { "extends", TwigTokens.EXTENDS_TYPE }, { "include", TwigTokens.INCLUDE_TYPE },
            { "block", TwigTokens.BLOCK_TYPE }, { "endblock", TwigTokens.ENDBLOCK_TYPE }, { "use", TwigTokens.USE_TYPE }, { "filter", TwigTokens.FILTER_TYPE },
            { "endfilter", TwigTokens.ENDFILTER_TYPE }, { "macro", TwigTokens.MACRO_TYPE }, { "endmacro", TwigTokens.ENDMACRO_TYPE }, { "import", TwigTokens.IMPORT_TYPE },
            { "from", TwigTokens.FROM_TYPE }, { "set", TwigTokens.SET_TYPE }, { "endset", TwigTokens.ENDSET_TYPE }, { "spaceless", TwigTokens.SPACELESS_TYPE },
            { "endspaceless", TwigTokens.ENDSPACELESS_TYPE }, { "flush", TwigTokens.FLUSH_TYPE }, { "do", TwigTokens.DO_TYPE }, { "embed", TwigTokens.EMBED_TYPE },
            { "endembed", TwigTokens.ENDEMBED_TYPE }, { "with", TwigTokens.WITH_TYPE }, { "endwith", TwigTokens.ENDWITH_TYPE }, { "autoescape", TwigTokens.AUTOESCAPE_TYPE },
            { "endautoescape", TwigTokens.ENDAUTOESCAPE_TYPE }, { "only", TwigTokens.ONLY_TYPE }, { "ignore", TwigTokens.IGNORE_TYPE }, { "missing", TwigTokens.MISSING_TYPE },
            { "in", TwigTokens.IN_TYPE }, { "is", TwigTokens.IS_TYPE }, { "not", TwigTokens.NOT_TYPE }, { "and", TwigTokens.AND_TYPE }, { "or", TwigTokens.OR_TYPE },
            { "matches", TwigTokens.MATCHES_TYPE }, { "b-and", TwigTokens.B_AND_TYPE }, { "b-or", TwigTokens.B_OR_TYPE }, { "b-xor", TwigTokens.B_XOR_TYPE },
        };

        /// <summary>Operators of more than one character, longest first.</summary>
        private static readonly (string Text, TwigTokens Token)[] s_operators =
        {
            ("..", TwigTokens.SEQUENCE_TYPE), ("//", TwigTokens.DIV_ROUND_TYPE), ("**", TwigTokens.POWER_TYPE), ("??", TwigTokens.COALESCE_TYPE),
            ("==", TwigTokens.EQUAL_TYPE), ("!=", TwigTokens.NEQ_TYPE), ("<=", TwigTokens.LEQ_TYPE), (">=", TwigTokens.GEQ_TYPE),
        };

        /// <summary>
        /// May be null: ReportError then returns at once, and unexpected characters in tags go
        /// unreported.
        /// </summary>
        private readonly IErrorSink<Span> _errors;
        private readonly LexicalStates _initialState;

        /// <summary>
        /// The whole input, read at once by Initialize; every position field below is an index into
        /// it.
        /// </summary>
        private string _text;
        /// <summary>
        /// Added to every reported span, so positions count from the start of a larger document
        /// rather than from this chunk.
        /// </summary>
        private int _positionShift;
        /// <summary>
        /// States to return to; PopState falls back to ST_START when the stack is empty, so a stray
        /// close never throws.
        /// </summary>
        private Stack<LexicalStates> _states = new Stack<LexicalStates>();
        private LexicalStates _state;

        /// <summary>Open brackets of the current tag or interpolation, so <c>}}</c> inside a hash is not taken as the end of the tag.</summary>
        private Stack<int> _brackets = new Stack<int>();

        /// <summary>Stands in <see cref="_brackets"/> for the <c>#{</c> of an interpolation.</summary>
        private const int InterpolationMark = '#';

        /// <summary>Trim the whitespace at the start of the next text (the last tag ended with <c>-</c>).</summary>
        private bool _trimNextText;

        /// <summary>Drop one newline at the start of the next text (the last tag was a block or comment tag).</summary>
        private bool _dropNewLine;

        /// <summary>The last token of the current tag, so a keyword after <c>.</c> is read as a name.</summary>
        private TwigTokens _lastToken;

        /// <summary>
        /// Next unread character; each scanner advances it past exactly the characters of the token
        /// it returns.
        /// </summary>
        private int _pos;
        /// <summary>
        /// Set by GetNextToken around each NextToken call; start equal to end marks the empty
        /// end-of-file token.
        /// </summary>
        private int _tokenStart;
        private int _tokenEnd;

        public TwigLexer(TextReader reader, IErrorSink<Span> errors = null, int positionShift = 0, LexicalStates initialState = LexicalStates.ST_START)
        {
            _errors = errors;
            _initialState = initialState;
            // A fresh lexer starts with no outer states at the given state and offset.
            Initialize(reader, new TwigLexerState<LexicalStates>(new Stack<LexicalStates>(), initialState, true, positionShift));
        }

        public SemanticValueType TokenValue { get; set; }

        /// <summary>
        /// Example: with a shift of 100, a token covering indexes 5 to 8 gives a span starting at
        /// 105 with length 3. A text token's span covers the raw characters, including whitespace
        /// that trimming left out of its value.
        /// </summary>
        public Span TokenPosition => new Span(_tokenStart + _positionShift, _tokenEnd - _tokenStart);

        public string TokenText => _text.Substring(_tokenStart, _tokenEnd - _tokenStart);

        public ReadOnlySpan<char> TokenTextSpan => _text.AsSpan(_tokenStart, _tokenEnd - _tokenStart);

        /// <summary>Twig has no doc comments.</summary>
        public PHP.Ast.DocBlock.IDocBlock DocComment { get => null; set { } }

        public LexicalStates InitialState => _initialState;

        /// <summary>
        /// Captures the outer states, the current state, whether the position is at the start of a
        /// line (index 0 or just after a newline), and the absolute position, so Initialize can
        /// continue on a following chunk.
        /// </summary>
        public TwigLexerState<LexicalStates> CompleteState =>
            new TwigLexerState<LexicalStates>(_states, _state, _pos == 0 || _text[_pos - 1] == '\n', _positionShift + _pos);

        public void Initialize(TextReader reader, TwigLexerState<LexicalStates> state)
        {
            // Initialize clears the brackets, whitespace flags and last token no matter what state
            // is passed, so only the lexical states carry over.
            _text = reader.ReadToEnd();
            _positionShift = state.PositionShift;
            // A missing state stack counts as empty.
            _states = new Stack<LexicalStates>(state.StateStack ?? Array.Empty<LexicalStates>());
            _state = state.CurrentState;
            _brackets.Clear();
            _trimNextText = false;
            _dropNewLine = false;
            _lastToken = TwigTokens.EOF;
            _pos = _tokenStart = _tokenEnd = 0;
            TokenValue = default;
        }

        public void ReportError(string[] expectedTokens)
        {
            if (_errors == null)
            {
                return;
            }

            // A zero-length token can only be the end-of-file token. Example: for the token "}"
            // and expected names NAME and NUMBER the message reads "unexpected '}', expecting NAME
            // or NUMBER".
            var message = _tokenEnd == _tokenStart ? "unexpected end of file" : "unexpected '" + TokenText + "'";
            if (expectedTokens != null && expectedTokens.Length != 0)
            {
                message += ", expecting " + string.Join(" or ", expectedTokens);
            }

            _errors.Error(TokenPosition, Errors.Errors.SyntaxError, message);
        }

        public int GetNextToken()
        {
            // Cleared first so tokens whose scanner sets no value, like punctuation, carry the
            // default.
            TokenValue = default;
            _tokenStart = _pos;
            // At the end of the text the token is EOF with an empty span, however often this is
            // called.
            var token = _pos >= _text.Length ? TwigTokens.EOF : NextToken();
            _tokenEnd = _pos;
            // Whitespace is left out so the dot and string-start checks look through spaces: in "a
            // . for" the word still follows a dot.
            if (token != TwigTokens.WHITESPACE_TYPE)
            {
                _lastToken = token;
            }
            return (int)token;
        }

        private TwigTokens NextToken()
        {
            switch (_state)
            {
                case LexicalStates.ST_START:
                    return LexText();
                case LexicalStates.ST_COMMENT:
                    return LexComment();
                case LexicalStates.ST_RAW:
                    return LexRaw();
                case LexicalStates.ST_STRING:
                    return LexStringPart();
                default:
                    return LexExpression();
            }
        }

        private bool At(string text) => string.CompareOrdinal(_text, _pos, text, 0, text.Length) == 0;

        private void PushState(LexicalStates state)
        {
            _states.Push(_state);
            _state = state;
        }

        /// <summary>
        /// Falls back to ST_START instead of throwing when no outer state is left.
        /// </summary>
        private void PopState() => _state = _states.Count > 0 ? _states.Pop() : LexicalStates.ST_START;

        #region Text, comments, verbatim

        /// <summary>
        /// Either opens a tag or returns the text up to the next "{{", "{%" or "{#", or to the end
        /// of the text; a lone "{" stays part of the text.
        /// </summary>
        private TwigTokens LexText()
        {
            if (At("{{") || At("{%") || At("{#"))
            {
                return LexTagStart();
            }

            int start = _pos;
            int end = _text.IndexOf('{', _pos);
            while (end >= 0 && !(end + 1 < _text.Length && (_text[end + 1] == '{' || _text[end + 1] == '%' || _text[end + 1] == '#')))
            {
                end = _text.IndexOf('{', end + 1);
            }
            _pos = end < 0 ? _text.Length : end;

            // the text as output: whitespace control of the tags around it
            int textStart = start, textEnd = _pos;
            // Set by the closer of the previous block or comment tag: exactly one "\r\n" or "\n"
            // is removed. Example: "{% if x %}\nabc" yields the text "abc".
            if (_dropNewLine)
            {
                if (At(textStart, "\r\n")) textStart += 2;
                else if (At(textStart, "\n")) textStart++;
            }
            // Set by a previous closer with "-", as in "-%}": all leading whitespace goes.
            if (_trimNextText)
            {
                while (textStart < textEnd && char.IsWhiteSpace(_text[textStart])) textStart++;
            }
            // _pos is at the "{" of the next tag, so _pos + 2 is the character after its opener; a
            // "-" there, as in "{{-", trims the trailing whitespace. Example: "a  {{- x }}" yields
            // "a".
            if (_pos + 2 < _text.Length && _text[_pos + 2] == '-')
            {
                while (textEnd > textStart && char.IsWhiteSpace(_text[textEnd - 1])) textEnd--;
            }
            // Both flags apply only to the text right after the tag that set them.
            _dropNewLine = _trimNextText = false;

            // A whitespace token keeps the characters covered without adding output, and
            // GetNextToken does not record it as the last token.
            if (textStart == textEnd)
            {
                // nothing is output: only whitespace that the tags trim
                return TwigTokens.WHITESPACE_TYPE;
            }
            TokenValue = new SemanticValueType { String = _text.Substring(textStart, textEnd - textStart) };
            return TwigTokens.TEXT_TYPE;
        }

        private bool At(int position, string text) => string.CompareOrdinal(_text, position, text, 0, text.Length) == 0;

        /// <summary>
        /// Called with _pos at "{{", "{%" or "{#"; the character after the "{" picks the kind of
        /// tag.
        /// </summary>
        private TwigTokens LexTagStart()
        {
            // Cleared again because the flags must not jump over this tag when no text came
            // between it and the previous closer.
            _dropNewLine = _trimNextText = false;
            char kind = _text[_pos + 1];
            _pos += 2;
            // The "-" of the opener only trims the text before the tag, which LexText has already
            // done, so here it is skipped.
            if (_pos < _text.Length && _text[_pos] == '-')
            {
                _pos++;
            }
            // Each tag starts with no open brackets and no previous token, so nothing left over
            // from an earlier tag affects it.
            _brackets.Clear();
            _lastToken = TwigTokens.EOF;

            switch (kind)
            {
                case '{':
                    PushState(LexicalStates.ST_VAR);
                    return TwigTokens.VAR_START_TYPE;
                case '#':
                    PushState(LexicalStates.ST_COMMENT);
                    return TwigTokens.COMMENT_START_TYPE;
                default:
                    // A block tag is first tried as verbatim or raw; on success the whole opening
                    // tag becomes one token and ST_RAW is entered instead of ST_BLOCK.
                    if (TryLexVerbatimStart())
                    {
                        return TwigTokens.RAW_DATA_START_TYPE;
                    }
                    PushState(LexicalStates.ST_BLOCK);
                    return TwigTokens.BLOCK_START_TYPE;
            }
        }

        /// <summary>Reads the rest of <c>{% verbatim %}</c> (or <c>{% raw %}</c>).</summary>
        private bool TryLexVerbatimStart()
        {
            // _pos is not moved unless the tag matches, so on failure ST_BLOCK reads the same word
            // again as an ordinary name.
            int p = SkipWhiteSpace(_pos);
            int word = p;
            while (p < _text.Length && char.IsLetter(_text[p])) p++;
            var name = _text.Substring(word, p - word);
            if (name != "verbatim" && name != "raw")
            {
                return false;
            }
            // The word must be followed at once, apart from whitespace, by the closer; otherwise
            // the tag is lexed as an ordinary block.
            int end = TagEnd(SkipWhiteSpace(p), '%');
            if (end < 0)
            {
                return false;
            }
            _pos = end;
            PushState(LexicalStates.ST_RAW);
            return true;
        }

        /// <summary>Position after <c>%}</c> or <c>-%}</c> at <paramref name="p"/>, or -1.</summary>
        private int TagEnd(int p, char kind)
        {
            // On a match it sets the flags for the next text as a side effect: trimming if "-"
            // came first, and dropping a newline for every closer except "}}". Example: "-%}" at p
            // returns p + 3, with both flags set.
            bool trim = p < _text.Length && _text[p] == '-';
            int q = trim ? p + 1 : p;
            if (q + 1 < _text.Length && _text[q] == kind && _text[q + 1] == '}')
            {
                _trimNextText = trim;
                _dropNewLine = kind != '}';
                return q + 2;
            }
            return -1;
        }

        private int SkipWhiteSpace(int p)
        {
            while (p < _text.Length && char.IsWhiteSpace(_text[p])) p++;
            return p;
        }

        /// <summary>
        /// Looks at each "{%" in turn for an endverbatim or endraw tag; every other "{%" belongs to
        /// the raw text. Without any end tag the rest of the text becomes one raw token.
        /// </summary>
        private TwigTokens LexRaw()
        {
            // {% endverbatim %} ends the raw text
            int search = _pos;
            while (true)
            {
                int tag = _text.IndexOf("{%", search, StringComparison.Ordinal);
                if (tag < 0)
                {
                    _pos = _text.Length;
                    TokenValue = new SemanticValueType { String = _text.Substring(_tokenStart) };
                    return TwigTokens.RAW_TYPE;
                }
                int p = tag + 2;
                if (p < _text.Length && _text[p] == '-') p++;
                p = SkipWhiteSpace(p);
                // The length skipped next depends on which word matched: 6 characters for
                // "endraw", 11 for "endverbatim".
                if (At(p, "endverbatim") || At(p, "endraw"))
                {
                    int end = TagEnd(SkipWhiteSpace(p + (At(p, "endraw") ? 6 : 11)), '%');
                    if (end >= 0)
                    {
                        // With nothing between the tags, an empty raw token is returned first
                        // without moving, so a raw token always comes before the end tag. Example:
                        // "{% verbatim %}{% endverbatim %}" gives RAW_DATA_START, an empty RAW,
                        // then RAW_DATA_END.
                        if (tag == _pos && _lastToken == TwigTokens.RAW_DATA_START_TYPE)
                        {
                            // empty raw text
                            _trimNextText = _dropNewLine = false;
                            TokenValue = new SemanticValueType { String = string.Empty };
                            return TwigTokens.RAW_TYPE;
                        }
                        if (tag == _pos)
                        {
                            // the end tag
                            _pos = end;
                            PopState();
                            return TwigTokens.RAW_DATA_END_TYPE;
                        }
                        // The raw text stops at the end tag, which the next call returns; the
                        // flags that TagEnd just set are cleared because raw text is never
                        // trimmed.
                        _pos = tag;
                        TokenValue = new SemanticValueType { String = _text.Substring(_tokenStart, tag - _tokenStart) };
                        _trimNextText = _dropNewLine = false;
                        return TwigTokens.RAW_TYPE;
                    }
                }
                search = tag + 2;
            }
        }

        /// <summary>
        /// Either returns the closer, "#}" or "-#}", or the comment text up to it, stopping before
        /// a "-" so that the next call sees "-#}" as a whole closer.
        /// </summary>
        private TwigTokens LexComment()
        {
            int end = TagEnd(_pos, '#');
            if (end >= 0)
            {
                _pos = end;
                PopState();
                return TwigTokens.COMMENT_END_TYPE;
            }

            int close = _text.IndexOf("#}", _pos, StringComparison.Ordinal);
            // An unterminated comment runs to the end of the text, after which GetNextToken
            // returns EOF.
            int contentEnd = close < 0 ? _text.Length : (close > _pos && _text[close - 1] == '-' ? close - 1 : close);
            // This ensures the token is never empty and _pos always advances.
            if (contentEnd == _pos)
            {
                contentEnd = close + 2;
            }
            _pos = contentEnd;
            TokenValue = new SemanticValueType { String = _text.Substring(_tokenStart, _pos - _tokenStart) };
            return TwigTokens.COMMENT_TYPE;
        }

        #endregion

        #region Tags

        private TwigTokens LexExpression()
        {
            char c = _text[_pos];

            // A whole run of whitespace becomes one token.
            if (char.IsWhiteSpace(c))
            {
                _pos = SkipWhiteSpace(_pos);
                return TwigTokens.WHITESPACE_TYPE;
            }

            // the end of the tag, unless "}}" closes a hash first; brackets left open end with the tag
            if (_state == LexicalStates.ST_BLOCK || (_state == LexicalStates.ST_VAR && (_brackets.Count == 0 || _brackets.Peek() != '{')))
            {
                int end = TagEnd(_pos, _state == LexicalStates.ST_VAR ? '}' : '%');
                if (end >= 0)
                {
                    _pos = end;
                    _brackets.Clear();
                    PopState();
                    // The character before the new position tells which closer was matched.
                    return _text[end - 2] == '}' ? TwigTokens.VAR_END_TYPE : TwigTokens.BLOCK_END_TYPE;
                }
            }
            else if (_state == LexicalStates.ST_INTERPOLATION && c == '}' && _brackets.Peek() == InterpolationMark)
            {
                _pos++;
                _brackets.Pop();
                PopState();
                return TwigTokens.INTERPOLATION_END_TYPE;
            }

            if (char.IsLetter(c) || c == '_')
            {
                return LexName();
            }

            // Numbers are tried before operators, so "1..5" is read as 1, "..", 5, because
            // LexNumber only takes a "." that has a digit after it.
            if (char.IsDigit(c))
            {
                return LexNumber();
            }

            if (c == '\'' || c == '"')
            {
                return LexString(c);
            }

            // Two-character operators are matched before the single-character cases, so "**" is
            // one token rather than two "*".
            foreach (var op in s_operators)
            {
                if (At(op.Text))
                {
                    _pos += op.Text.Length;
                    return op.Token;
                }
            }

            // Single-character tokens use the character code itself as the token code.
            _pos++;
            switch (c)
            {
                case '(':
                case '[':
                case '{':
                    _brackets.Push(c);
                    return (TwigTokens)c;
                case ')':
                case ']':
                case '}':
                    // A closing bracket pops one entry without checking its kind, but never the
                    // interpolation mark, so a stray "}" cannot end an interpolation.
                    if (_brackets.Count > 0 && _brackets.Peek() != InterpolationMark)
                    {
                        _brackets.Pop();
                    }
                    return (TwigTokens)c;
                case '%':
                case '*':
                case '+':
                case '-':
                case '.':
                case '/':
                case ',':
                case ':':
                case '<':
                case '=':
                case '>':
                case '?':
                case '~':
                case '|':
                    return (TwigTokens)c;
                default:
                    // _pos is already past the bad character, so lexing goes on after the error
                    // token.
                    _errors?.Error(new Span(_tokenStart + _positionShift, 1), Errors.Errors.SyntaxError, "unexpected character '" + c + "'");
                    return TwigTokens.T_ERROR;
            }
        }

        private TwigTokens LexName()
        {
            int start = _pos;
            while (_pos < _text.Length && (char.IsLetterOrDigit(_text[_pos]) || _text[_pos] == '_')) _pos++;
            var name = _text.Substring(start, _pos - start);

            // b-and, b-or, b-xor
            if (name == "b" && _pos < _text.Length && _text[_pos] == '-')
            {
                foreach (var op in new[] { "b-and", "b-or", "b-xor" })
                {
                    // The operator must not run on into letters or digits, so "b-andx" stays the
                    // name "b" followed by "-".
                    if (At(start, op) && !(start + op.Length < _text.Length && char.IsLetterOrDigit(_text[start + op.Length])))
                    {
                        _pos = start + op.Length;
                        name = op;
                        break;
                    }
                }
            }

            // Set before any keyword is chosen, so keyword tokens also carry their text.
            TokenValue = new SemanticValueType { String = name };

            // "starts with" and "ends with" become single tokens; "startswith" without a space
            // stays a name.
            if (name == "starts" && TryNextWord("with"))
            {
                return TwigTokens.STARTS_WITH_TYPE;
            }
            if (name == "ends" && TryNextWord("with"))
            {
                return TwigTokens.ENDS_WITH_END_TYPE;
            }

            // after '.' every word is an attribute name
            if (_lastToken == TwigTokens.T_DOT || !s_keywords.TryGetValue(name, out var token))
            {
                return TwigTokens.NAME_TYPE;
            }

            // the operators of two words
            switch (token)
            {
                // Example: "is not null" gives IS_NOT, then NULL; "is nothing" gives IS, then
                // NAME.
                case TwigTokens.NOT_TYPE when TryNextWord("in"):
                    return TwigTokens.NOT_IN_TYPE;
                case TwigTokens.IS_TYPE when TryNextWord("not"):
                    return TwigTokens.IS_NOT_TYPE;
            }
            return token;
        }

        /// <summary>Takes <paramref name="word"/> when it is the next word after whitespace.</summary>
        private bool TryNextWord(string word)
        {
            // p > _pos requires at least one whitespace character, and the word must not run on
            // into a letter, digit or underscore.
            int p = SkipWhiteSpace(_pos);
            if (p > _pos && At(p, word) && !(p + word.Length < _text.Length && (char.IsLetterOrDigit(_text[p + word.Length]) || _text[p + word.Length] == '_')))
            {
                _pos = p + word.Length;
                return true;
            }
            return false;
        }

        private TwigTokens LexNumber()
        {
            int start = _pos;
            while (_pos < _text.Length && char.IsDigit(_text[_pos])) _pos++;
            // After a dot the fraction is not taken, so "items.0.1" reads 0, ".", 1 as separate
            // steps of an attribute path.
            if (_pos + 1 < _text.Length && _text[_pos] == '.' && char.IsDigit(_text[_pos + 1]) && _lastToken != TwigTokens.T_DOT)
            {
                _pos++;
                while (_pos < _text.Length && char.IsDigit(_text[_pos])) _pos++;
            }
            var text = _text.Substring(start, _pos - start);
            var value = double.Parse(text, System.Globalization.CultureInfo.InvariantCulture);
            // Both forms are kept. Example: "1.5" gives Double 1.5 and Long 1.
            TokenValue = new SemanticValueType { Double = value, Long = (long)value };
            return TwigTokens.NUMBER_TYPE;
        }

        #endregion

        #region Strings

        /// <summary>
        /// A string without interpolation is one <see cref="TwigTokens.STRING_TYPE"/>. A double-quoted string
        /// with <c>#{</c> starts with <see cref="TwigTokens.STRING_START_TYPE"/>, then gives its text before the
        /// first interpolation (maybe empty) and the parts in state <see cref="LexicalStates.ST_STRING"/>.
        /// </summary>
        private TwigTokens LexString(char quote)
        {
            // A backslash skips the next character, so an escaped quote does not end the string;
            // single-quoted strings are never checked for interpolation.
            int p = _pos + 1;
            while (p < _text.Length && _text[p] != quote)
            {
                if (_text[p] == '\\')
                {
                    p++;
                }
                else if (quote == '"' && _text[p] == '#' && p + 1 < _text.Length && _text[p + 1] == '{')
                {
                    // Only the opening quote is consumed; LexStringPart scans the content again in
                    // ST_STRING.
                    _pos++;
                    PushState(LexicalStates.ST_STRING);
                    return TwigTokens.STRING_START_TYPE;
                }
                p++;
            }

            // p may pass the end after a trailing backslash or an unterminated string, so both
            // ends are clamped.
            var content = Unescape(_pos + 1, Math.Min(p, _text.Length));
            _pos = Math.Min(p + 1, _text.Length);
            TokenValue = new SemanticValueType { String = content };
            return TwigTokens.STRING_TYPE;
        }

        private TwigTokens LexStringPart()
        {
            // In ST_STRING a plain quote can only be the closing one, since escaped quotes are
            // skipped when the parts are scanned.
            if (_text[_pos] == '"')
            {
                _pos++;
                PopState();
                return TwigTokens.STRING_END_TYPE;
            }
            if (At("#{"))
            {
                // an empty part before an interpolation at the start of the string
                if (_lastToken == TwigTokens.STRING_START_TYPE)
                {
                    TokenValue = new SemanticValueType { String = string.Empty };
                    return TwigTokens.STRING_TYPE;
                }
                _pos += 2;
                // The mark keeps LexExpression from treating a later "}}" as the end of an
                // enclosing output tag.
                _brackets.Push(InterpolationMark);
                PushState(LexicalStates.ST_INTERPOLATION);
                return TwigTokens.INTERPOLATION_START_TYPE;
            }

            int p = _pos;
            while (p < _text.Length && _text[p] != '"' && !(_text[p] == '#' && p + 1 < _text.Length && _text[p + 1] == '{'))
            {
                // Skips two characters at a backslash, so an escaped quote or "\#{" does not end
                // the part.
                p += _text[p] == '\\' ? 2 : 1;
            }
            p = Math.Min(p, _text.Length);
            TokenValue = new SemanticValueType { String = Unescape(_pos, p) };
            _pos = p;
            return TwigTokens.STRING_TYPE;
        }

        /// <summary>
        /// Only \n, \t and \r are translated; any other escaped character is kept without its
        /// backslash, so "\"" becomes a quote and "\\" one backslash. A backslash at the very end
        /// is kept as it is.
        /// </summary>
        private string Unescape(int start, int end)
        {
            var result = new System.Text.StringBuilder(end - start);
            for (int i = start; i < end; i++)
            {
                char c = _text[i];
                if (c == '\\' && i + 1 < end)
                {
                    c = _text[++i];
                    switch (c)
                    {
                        case 'n': c = '\n'; break;
                        case 't': c = '\t'; break;
                        case 'r': c = '\r'; break;
                    }
                }
                result.Append(c);
            }
            return result.ToString();
        }

        #endregion
    }
}
