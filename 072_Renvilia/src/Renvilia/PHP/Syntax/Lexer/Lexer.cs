/*
 * Turns PHP source text into tokens, one call at a time. GetNextToken marks where a token starts,
 * and Lex picks a Lex* or TryLex* method from the state on top of _states. That method moves _pos
 * past the token, may fill _value, and may push, pop or replace states. GetNextToken then marks
 * the end and, for a complete doc comment, builds DocComment. The state stack, the open heredoc
 * labels in _heredocs and _haltPending are all that carries over between tokens, so
 * GetCompressedState and RestoreCompressedState can snapshot that carried state and restore it for
 * a later text. Keywords come from one static table that is matched case-insensitively and
 * filtered by Features.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Renvilia.PHP.Ast.DocBlock;
using Renvilia.PHP.Errors;
using Renvilia.PHP.Text;
using Renvilia.PHP.Utilities;

namespace Renvilia.PHP.Syntax
{
    /// <summary>
    /// Splits PHP source text into <see cref="Tokens"/>. Call <see cref="GetNextToken"/> until it returns
    /// <see cref="Tokens.EOF"/>; after each call <see cref="TokenSpan"/>, <see cref="TokenText"/> and
    /// <see cref="TokenValue"/> describe the token just read. Every character of the text is in exactly one token,
    /// whitespace and comments included.
    /// </summary>
    /// <remarks>
    /// The lexer can also read a text line by line: <see cref="GetCompressedState"/> at the end of a line and
    /// <see cref="RestoreCompressedState"/> after <see cref="Initialize"/> with the next line continue comments,
    /// strings and heredocs that span lines.
    /// </remarks>
    public sealed partial class Lexer : ITokenProvider<SemanticValueType, Span>, IDisposable
    {
        /// <summary>
        /// States of the lexer.
        /// </summary>
        public enum LexicalStates
        {
            /// <summary>Outside the PHP tags, in inline HTML.</summary>
            INITIAL = 0,
            /// <summary>In PHP code.</summary>
            ST_IN_SCRIPTING,
            /// <summary>In a double-quoted string with interpolation.</summary>
            ST_DOUBLE_QUOTES,
            /// <summary>In a single-quoted string that goes on past the text read so far.</summary>
            ST_SINGLE_QUOTES,
            /// <summary>In a backquoted (shell) string.</summary>
            ST_BACKQUOTE,
            /// <summary>In the body of a heredoc.</summary>
            ST_HEREDOC,
            /// <summary>In the body of a nowdoc.</summary>
            ST_NOWDOC,
            /// <summary>After <c>-&gt;</c> or <c>?-&gt;</c>: a name that follows is a property or method name.</summary>
            ST_LOOKING_FOR_PROPERTY,
            /// <summary>After <c>${</c> in a string.</summary>
            ST_LOOKING_FOR_VARNAME,
            /// <summary>In the offset of <c>"$a[...]"</c>.</summary>
            ST_VAR_OFFSET,
            /// <summary>In a <c>/* */</c> comment that goes on past the text read so far.</summary>
            ST_COMMENT,
            /// <summary>In a <c>/** */</c> doc comment that goes on past the text read so far.</summary>
            ST_DOC_COMMENT,
            /// <summary>After <c>__halt_compiler();</c>: the rest of the text is data.</summary>
            ST_HALT_COMPILER,
        }

        /// <summary>
        /// The state of the lexer between two tokens, to continue reading a text from that point with
        /// <see cref="RestoreCompressedState"/>.
        /// </summary>
        public readonly struct CompressedState
        {
            /// <summary>
            /// Copy of the state stack from bottom to top, so the last element becomes
            /// CurrentLexicalState again after a restore; ToArray makes later changes to the lexer
            /// leave the snapshot alone.
            /// </summary>
            internal readonly LexicalStates[] States;
            /// <summary>
            /// Copy of the open heredoc labels, innermost last, kept in step with the ST_HEREDOC
            /// and ST_NOWDOC entries of States.
            /// </summary>
            internal readonly HeredocLabel[] Heredocs;
            /// <summary>
            /// Set when __halt_compiler was read but the ';' or '?&gt;' that switches to
            /// ST_HALT_COMPILER has not come yet.
            /// </summary>
            internal readonly bool HaltPending;

            /// <summary>
            /// Stores the arrays as given; a default CompressedState has null arrays, which
            /// RestoreCompressedState turns into a stack holding only INITIAL.
            /// </summary>
            internal CompressedState(LexicalStates[] states, HeredocLabel[] heredocs, bool haltPending)
            {
                States = states;
                Heredocs = heredocs;
                HaltPending = haltPending;
            }
        }

        /// <summary>
        /// The label of an open heredoc or nowdoc.
        /// </summary>
        internal sealed class HeredocLabel
        {
            /// <summary>
            /// The label as written, without quotes; ClosingLabelLength compares it
            /// case-sensitively.
            /// </summary>
            public readonly string Label;
            /// <summary>
            /// True for a label opened in single quotes: the body then has no interpolation and no
            /// escape replacement.
            /// </summary>
            public readonly bool IsNowdoc;

            /// <summary>
            /// Whitespace before the closing label, removed from the lines of the value.
            /// </summary>
            public readonly int Indentation;

            /// <summary>
            /// The indentation is found once, when the heredoc opens, by FindClosingIndentation
            /// scanning ahead to the closing line.
            /// </summary>
            public HeredocLabel(string label, bool isNowdoc, int indentation)
            {
                Label = label;
                IsNowdoc = isNowdoc;
                Indentation = indentation;
            }
        }

        #region Fields

        /// <summary>
        /// The whole text being read; every index below (_pos, _tokenStart, _tokenEnd) is into this
        /// text, without the position shift.
        /// </summary>
        ReadOnlyMemory<char> _source;
        /// <summary>
        /// Index of the next unread character; each lexing method has to move it past the token it
        /// returns, or GetNextToken would return the same empty token forever.
        /// </summary>
        int _pos;
        /// <summary>
        /// Bounds of the last token, end exclusive, set by GetNextToken around the call to Lex.
        /// </summary>
        int _tokenStart, _tokenEnd;
        /// <summary>
        /// Added only to the spans given out (TokenSpan, error spans), never to indexes into
        /// _source.
        /// </summary>
        readonly int _positionShift;
        /// <summary>
        /// Reset to default before each token; lexing methods fill only the member that suits the
        /// token (String, Long or Double).
        /// </summary>
        SemanticValueType _value;
        /// <summary>
        /// Cache for TokenText, cleared for each token so the string is built at most once per
        /// token and only when asked for.
        /// </summary>
        string _tokenText;

        /// <summary>
        /// Stack of states, top last. Initialize adds one and PopState never removes the last one,
        /// so while reading it always has at least one element.
        /// </summary>
        readonly List<LexicalStates> _states = new List<LexicalStates>();
        /// <summary>
        /// Open heredocs, innermost last: TryLexHeredocStart pushes, LexHeredoc pops at the closing
        /// label.
        /// </summary>
        readonly List<HeredocLabel> _heredocs = new List<HeredocLabel>();
        /// <summary>
        /// Raised by the keyword __halt_compiler; the next ';' or '?&gt;' in code then switches to
        /// ST_HALT_COMPILER.
        /// </summary>
        bool _haltPending;

        /// <summary>
        /// May be null; lexical errors and ReportError are then dropped.
        /// </summary>
        readonly IErrorSink<Span> _errors;
        /// <summary>
        /// May be null; GetNextToken then never creates a DocComment.
        /// </summary>
        readonly IDocBlockFactory<Span> _docBlockFactory;
        /// <summary>
        /// May be null; names are then new strings each time.
        /// </summary>
        readonly StringTable _stringTable;

        #endregion

        #region Construction

        /// <summary>
        /// Creates a lexer of <paramref name="source"/>.
        /// </summary>
        /// <param name="source">The text.</param>
        /// <param name="encoding">Encoding the text was read with.</param>
        /// <param name="errors">Receives the lexical errors, may be <c>null</c>.</param>
        /// <param name="features">Language version and options; without a version the newest PHP is read.</param>
        /// <param name="docBlockFactory">Creates <see cref="DocComment"/> from doc comments, may be <c>null</c>.</param>
        /// <param name="positionShift">Added to the token positions, for a text cut out of a larger one.</param>
        /// <param name="initialState">The state to start in: <see cref="LexicalStates.INITIAL"/> for a file,
        /// <see cref="LexicalStates.ST_IN_SCRIPTING"/> for code without the opening tag.</param>
        /// <param name="stringTable">Shares the strings of names and variables, may be <c>null</c>.</param>
        public Lexer(ReadOnlyMemory<char> source, Encoding encoding = null, IErrorSink<Span> errors = null, LanguageFeatures features = LanguageFeatures.None,
            IDocBlockFactory<Span> docBlockFactory = null, int positionShift = 0, LexicalStates initialState = LexicalStates.INITIAL, StringTable stringTable = null)
        {
            // Stored only for callers; the lexer itself reads chars and never decodes.
            SourceEncoding = encoding ?? Encoding.UTF8;
            _errors = errors;
            // without a version, the newest one
            Features = (features & LanguageFeatures.Latest) == 0 ? features | LanguageFeatures.Latest : features;
            _docBlockFactory = docBlockFactory;
            // Kept apart from _source so a text cut out of a larger one still reports positions of
            // the larger one.
            _positionShift = positionShift;
            _stringTable = stringTable;
            // Initialize runs last, after the options it does not reset are stored.
            Initialize(source, initialState);
        }

        /// <summary>
        /// Creates a lexer of the whole text of <paramref name="reader"/>.
        /// </summary>
        public Lexer(TextReader reader, Encoding encoding = null, IErrorSink<Span> errors = null, LanguageFeatures features = LanguageFeatures.None,
            IDocBlockFactory<Span> docBlockFactory = null, int positionShift = 0, LexicalStates initialState = LexicalStates.INITIAL)
            : this(reader.ReadToEnd().AsMemory(), encoding, errors, features, docBlockFactory, positionShift, initialState)
        {
        }

        /// <summary>
        /// Starts reading <paramref name="source"/> from its beginning in <paramref name="initialState"/>.
        /// </summary>
        public void Initialize(ReadOnlyMemory<char> source, LexicalStates initialState)
        {
            // Replaces any earlier text; positions start again at index 0 of the new text.
            _source = source;
            _pos = _tokenStart = _tokenEnd = 0;
            _value = default;
            _tokenText = null;
            // The stacks are cleared rather than restored: use RestoreCompressedState after this
            // call to carry a state over.
            _states.Clear();
            // This single state is the bottom of the stack that PopState keeps.
            _states.Add(initialState);
            _heredocs.Clear();
            _haltPending = false;
            // A doc comment of the previous text must not attach to the first declaration of this
            // one.
            DocComment = null;
        }

        /// <summary>
        /// Drops the reference to the text and empties the stacks; the state stack stays empty
        /// until Initialize is called again, so CurrentLexicalState cannot be read in between.
        /// </summary>
        public void Dispose()
        {
            _source = default;
            _states.Clear();
            _heredocs.Clear();
            _tokenText = null;
            DocComment = null;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Language version and options the text is read with.
        /// </summary>
        public LanguageFeatures Features { get; }

        /// <summary>
        /// Encoding the text was read with.
        /// </summary>
        public Encoding SourceEncoding { get; }

        /// <summary>
        /// The current state.
        /// </summary>
        public LexicalStates CurrentLexicalState => _states[_states.Count - 1];

        /// <summary>
        /// Whether the lexer is within a string or heredoc, in its text or in an expression inside it.
        /// </summary>
        public bool IsInString
        {
            // Walks the whole stack, so an expression nested in a string, such as the code inside
            // "{$a}" (ST_IN_SCRIPTING above ST_DOUBLE_QUOTES), still counts. ST_NOWDOC and
            // ST_SINGLE_QUOTES are not among the checked states, so those give false.
            get
            {
                foreach (var state in _states)
                {
                    if (state == LexicalStates.ST_DOUBLE_QUOTES || state == LexicalStates.ST_BACKQUOTE || state == LexicalStates.ST_HEREDOC)
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Position of the last token, <see cref="Span.Start"/> shifted by the position shift.
        /// </summary>
        public Span TokenSpan => new Span(_tokenStart + _positionShift, _tokenEnd - _tokenStart);

        /// <summary>
        /// Same as <see cref="TokenSpan"/>.
        /// </summary>
        public Span TokenPosition => TokenSpan;

        /// <summary>
        /// Length of the last token.
        /// </summary>
        public int TokenLength => _tokenEnd - _tokenStart;

        /// <summary>
        /// Text of the last token.
        /// </summary>
        public string TokenText => _tokenText ??= TokenSource.ToString();

        /// <summary>
        /// Text of the last token.
        /// </summary>
        public ReadOnlySpan<char> TokenTextSpan => _source.Span.Slice(_tokenStart, _tokenEnd - _tokenStart);

        /// <summary>
        /// Text of the last token.
        /// </summary>
        public ReadOnlyMemory<char> TokenSource => _source.Slice(_tokenStart, _tokenEnd - _tokenStart);

        /// <summary>
        /// Semantic value of the last token: the number, the name, or the unescaped content of a string.
        /// </summary>
        public SemanticValueType TokenValue
        {
            get => _value;
            // Lets the caller replace the value of the current token; the next GetNextToken resets
            // it.
            set => _value = value;
        }

        /// <summary>
        /// The doc comment read last; the parser takes it and sets <c>null</c>. Created only with a doc block factory.
        /// </summary>
        public IDocBlock DocComment { get; set; }

        #endregion

        #region State

        /// <summary>
        /// The top of the stack; the setter replaces the top instead of pushing, for changes that
        /// do not nest, such as INITIAL to ST_IN_SCRIPTING at an opening tag.
        /// </summary>
        LexicalStates State
        {
            get => _states[_states.Count - 1];
            set => _states[_states.Count - 1] = value;
        }

        void PushState(LexicalStates state) => _states.Add(state);

        /// <summary>
        /// The bottom state is kept, so an unmatched '}' in code leaves the lexer in its bottom
        /// state instead of with an empty stack.
        /// </summary>
        void PopState()
        {
            if (_states.Count > 1)
            {
                _states.RemoveAt(_states.Count - 1);
            }
        }

        /// <summary>
        /// Gets the state to continue reading from the current point.
        /// </summary>
        public CompressedState GetCompressedState() => new CompressedState(_states.ToArray(), _heredocs.ToArray(), _haltPending);

        /// <summary>
        /// Continues reading in the state got by <see cref="GetCompressedState"/>.
        /// </summary>
        public void RestoreCompressedState(CompressedState state)
        {
            // Replaces both stacks entirely; an empty or null state list falls back to INITIAL so
            // the stack is never empty.
            _states.Clear();
            if (state.States != null) _states.AddRange(state.States);
            if (_states.Count == 0) _states.Add(LexicalStates.INITIAL);
            _heredocs.Clear();
            if (state.Heredocs != null) _heredocs.AddRange(state.Heredocs);
            // The position is left as it is: call this after Initialize with the next text, which
            // resets the position and then has its stacks overwritten here.
            _haltPending = state.HaltPending;
        }

        #endregion

        #region ITokenProvider

        /// <summary>
        /// The parser sees the token kind as an int; the enum value is cast as it is.
        /// </summary>
        int ITokenProvider<SemanticValueType, Span>.GetNextToken() => (int)GetNextToken();

        /// <summary>
        /// Reports <see cref="FatalErrors.SyntaxError"/> at the last token.
        /// </summary>
        public void ReportError(string[] expectedTokens)
        {
            // Without an error sink, syntax errors are not reported at all.
            if (_errors == null)
            {
                return;
            }

            // Only the end-of-text token has length 0, because every lexing method consumes at
            // least one character. Example: token "}" with expected tokens ';' and ',' gives
            // "unexpected '}', expecting ';' or ','".
            var message = TokenLength == 0 ? "unexpected end of file" : "unexpected '" + TokenText + "'";
            if (expectedTokens != null && expectedTokens.Length != 0)
            {
                message += ", expecting " + string.Join(" or ", expectedTokens);
            }

            // TokenPosition includes the position shift, so the error points into the larger text.
            _errors.Error(TokenPosition, FatalErrors.SyntaxError, message);
        }

        #endregion

        /// <summary>
        /// Reads the next token.
        /// </summary>
        /// <returns>The token, <see cref="Tokens.EOF"/> at the end of the text.</returns>
        public Tokens GetNextToken()
        {
            // Per-token data is reset first, so a value or cached text of the previous token never
            // leaks into this one.
            _value = default;
            _tokenText = null;
            _tokenStart = _pos;

            // At the end the token is empty at the end of the text; further calls keep returning
            // EOF. This check also lets every Lex* method read text[_pos] without a bounds check.
            if (_pos >= _source.Length)
            {
                _tokenEnd = _pos;
                return Tokens.EOF;
            }

            var token = Lex(_source.Span);
            // The end is taken after Lex, which is the only place _pos moves.
            _tokenEnd = _pos;

            if (token == Tokens.T_DOC_COMMENT && _docBlockFactory != null && State != LexicalStates.ST_DOC_COMMENT && TokenTextSpan.StartsWith("/**".AsSpan()))
            {
                // Replaces a doc comment the parser did not take; only the most recent one is
                // kept.
                DocComment = _docBlockFactory.CreateDocBlock(TokenSpan, TokenText);
            }

            return token;
        }

        /// <summary>
        /// The loop repeats only when the property or variable-name state has been left without
        /// reading a token; the next round then reads with the state that is now on top.
        /// </summary>
        Tokens Lex(ReadOnlySpan<char> text)
        {
            while (true)
            {
                switch (State)
                {
                    case LexicalStates.INITIAL: return LexInitial(text);
                    case LexicalStates.ST_IN_SCRIPTING: return LexScripting(text);
                    case LexicalStates.ST_DOUBLE_QUOTES: return LexQuoted(text, '"');
                    case LexicalStates.ST_BACKQUOTE: return LexQuoted(text, '`');
                    case LexicalStates.ST_SINGLE_QUOTES: return LexSingleQuoted(text, _pos);
                    case LexicalStates.ST_HEREDOC:
                    case LexicalStates.ST_NOWDOC: return LexHeredoc(text);
                    case LexicalStates.ST_COMMENT: return LexBlockComment(text, Tokens.T_COMMENT);
                    case LexicalStates.ST_DOC_COMMENT: return LexBlockComment(text, Tokens.T_DOC_COMMENT);
                    // Everything after __halt_compiler(); up to the end of the text is one token;
                    // no semantic value is set.
                    case LexicalStates.ST_HALT_COMPILER:
                        _pos = text.Length;
                        return Tokens.T_INLINE_HTML;
                    case LexicalStates.ST_LOOKING_FOR_PROPERTY:
                        if (TryLexProperty(text, out var ptoken)) return ptoken;
                        continue;   // the state was left; read the token in the state below
                    case LexicalStates.ST_LOOKING_FOR_VARNAME:
                        if (TryLexVarName(text, out var vtoken)) return vtoken;
                        continue;
                    case LexicalStates.ST_VAR_OFFSET: return LexVarOffset(text);
                    default:
                        // Reached only for a value that is not a member of LexicalStates, for
                        // example one carried in a CompressedState.
                        throw new InvalidOperationException();
                }
            }
        }

        #region Characters

        /// <summary>
        /// Every char from 0x80 up counts as a letter, so any non-ASCII character can start or
        /// continue a name.
        /// </summary>
        static bool IsLabelStart(char c) => (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || c == '_' || c >= 0x80;

        static bool IsLabelChar(char c) => IsLabelStart(c) || (c >= '0' && c <= '9');

        static bool IsWhitespace(char c) => c == ' ' || c == '\t' || c == '\n' || c == '\r';

        static bool IsNewLine(char c) => c == '\n' || c == '\r';

        /// <summary>
        /// Returns '\0' past the end, so lookahead such as At(text, _pos + 2) needs no bounds
        /// check.
        /// </summary>
        static char At(ReadOnlySpan<char> text, int index) => index < text.Length ? text[index] : '\0';

        /// <summary>
        /// Ordinal and case-insensitive; false where value would run past the end. Used for "php",
        /// "from", "(set)", "extends" and also for operators, where case does not matter.
        /// </summary>
        static bool StartsWith(ReadOnlySpan<char> text, int index, string value)
            => index + value.Length <= text.Length && text.Slice(index, value.Length).Equals(value.AsSpan(), StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Does not check the first char, so it also skips leading digits; callers that need a name
        /// test IsLabelStart first. Returns index itself when no label char follows.
        /// </summary>
        static int SkipLabel(ReadOnlySpan<char> text, int index)
        {
            while (index < text.Length && IsLabelChar(text[index])) index++;
            return index;
        }

        /// <summary>
        /// Stops at line breaks, unlike SkipWhitespace.
        /// </summary>
        static int SkipSpacesAndTabs(ReadOnlySpan<char> text, int index)
        {
            while (index < text.Length && (text[index] == ' ' || text[index] == '\t')) index++;
            return index;
        }

        static int SkipWhitespace(ReadOnlySpan<char> text, int index)
        {
            while (index < text.Length && IsWhitespace(text[index])) index++;
            return index;
        }

        /// <summary>
        /// Length of the line break at <paramref name="index"/>, 0 where there is none.
        /// </summary>
        static int NewLineLength(ReadOnlySpan<char> text, int index) => TextUtils.LengthOfLineBreak(text, index);

        /// <summary>
        /// Index 0 counts as a line start, so when reading line by line each new text starts at the
        /// beginning of a line.
        /// </summary>
        bool IsLineStart(ReadOnlySpan<char> text, int index) => index == 0 || IsNewLine(text[index - 1]);

        /// <summary>
        /// True where Features shares at least one flag with feature; the version masks are sets of
        /// flags, so a masked version matches where Features has any flag in that set.
        /// </summary>
        bool Has(LanguageFeatures feature) => (Features & feature) != 0;

        /// <summary>PHP 8.0 or newer.</summary>
        const LanguageFeatures Php80Up = LanguageFeatures.Latest & ~LanguageFeatures.Php74Set;

        /// <summary>PHP 8.4 or newer.</summary>
        const LanguageFeatures Php84Up = LanguageFeatures.Latest & ~LanguageFeatures.Php83Set;

        /// <summary>
        /// Without a string table each call makes a new string.
        /// </summary>
        string Intern(ReadOnlySpan<char> text) => _stringTable?.Add(text) ?? text.ToString();

        #endregion

        #region INITIAL

        /// <summary>
        /// Length of the opening tag at <paramref name="index"/>, 0 where there is none.
        /// </summary>
        int OpenTagLength(ReadOnlySpan<char> text, int index, out Tokens token)
        {
            // The token is set before any return so the out value is defined even when 0 is
            // returned.
            token = Tokens.T_OPEN_TAG;
            if (At(text, index) != '<' || At(text, index + 1) != '?')
            {
                return 0;
            }

            // "<?=" is checked before the short-tag option, so it opens PHP whether or not
            // ShortOpenTags is set.
            if (At(text, index + 2) == '=')
            {
                token = Tokens.T_OPEN_TAG_WITH_ECHO;
                return 3;
            }

            // Matched case-insensitively. Examples: "<?php\n" gives 5 + 1 = 6, "<?php echo" gives
            // 6 with the one space, "<?phpx" does not match and falls through to the short-tag
            // check.
            if (StartsWith(text, index + 2, "php"))
            {
                // "<?php" followed by one whitespace character, or at the end of the text
                var end = index + 5;
                // "<?php" at the very end of the text is still an opening tag.
                if (end == text.Length) return 5;
                var nl = NewLineLength(text, end);
                if (nl != 0) return 5 + nl;
                if (text[end] == ' ' || text[end] == '\t') return 6;
            }

            // "<?" alone, or "<?php" glued to another char, is an opening tag only with
            // ShortOpenTags; otherwise 0 and the text is inline HTML.
            return Has(LanguageFeatures.ShortOpenTags) ? 2 : 0;
        }

        Tokens LexInitial(ReadOnlySpan<char> text)
        {
            var length = OpenTagLength(text, _pos, out var token);
            if (length != 0)
            {
                _pos += length;
                // The state is replaced, not pushed; the closing tag sets it back to INITIAL the
                // same way.
                State = LexicalStates.ST_IN_SCRIPTING;
                return token;
            }

            // inline HTML up to the next opening tag
            var i = _pos + 1;
            // The search starts one past _pos because OpenTagLength already returned 0 there,
            // which also makes the token at least one char long.
            while (i < text.Length)
            {
                // IndexOf jumps straight to the next '<'; a '<' that does not open a tag is
                // stepped over and the search goes on.
                var lt = text.Slice(i).IndexOf('<');
                if (lt < 0)
                {
                    i = text.Length;
                    break;
                }

                i += lt;
                if (OpenTagLength(text, i, out _) != 0) break;
                i++;
            }

            _pos = i;
            // The value is a new string with the HTML text of the token.
            _value.String = text.Slice(_tokenStart, _pos - _tokenStart).ToString();
            return Tokens.T_INLINE_HTML;
        }

        #endregion

        #region ST_IN_SCRIPTING

        Tokens LexScripting(ReadOnlySpan<char> text)
        {
            // GetNextToken has made sure _pos is inside the text.
            var c = text[_pos];

            if (IsWhitespace(c))
            {
                // A run of spaces, tabs and line breaks, of any length, is a single token.
                _pos = SkipWhitespace(text, _pos);
                return Tokens.T_WHITESPACE;
            }

            if (IsLabelStart(c))
            {
                // binary string prefix: b"..", b'..', b<<<
                if ((c == 'b' || c == 'B') && _pos + 1 < text.Length)
                {
                    // The 'b' is skipped by moving _pos one char, but _tokenStart still points at
                    // it, so the token span covers the prefix. Example: "b'x'" at 0 gives content
                    // from 2, quote at 3, _pos 4.
                    var next = text[_pos + 1];
                    if (next == '\'') { _pos += 1; return LexSingleQuoted(text, _pos + 1); }
                    if (next == '"') { _pos += 1; return LexDoubleQuoted(text); }
                    // Where this is not a heredoc start, _pos is unchanged and "b" is read as a
                    // plain name.
                    if (next == '<' && TryLexHeredocStart(text, _pos + 1, out var htoken)) return htoken;
                }

                return LexLabel(text);
            }

            if (c >= '0' && c <= '9')
            {
                return LexNumber(text);
            }

            switch (c)
            {
                case '$':
                    // "$" followed by a name is a variable; otherwise the lone "$" is its own
                    // token, as in "$$a".
                    if (IsLabelStart(At(text, _pos + 1)))
                    {
                        return LexVariable(text);
                    }
                    _pos++;
                    return Tokens.T_DOLLAR;

                case '\'':
                    // The content starts after the opening quote.
                    return LexSingleQuoted(text, _pos + 1);

                case '"':
                    return LexDoubleQuoted(text);

                case '`':
                    _pos++;
                    // The backquoted string is read by LexQuoted until the closing backquote pops
                    // this state.
                    PushState(LexicalStates.ST_BACKQUOTE);
                    return Tokens.T_BACKQUOTE;

                case '#':
                    // From PHP 8.0 "#[" opens an attribute; in older versions it starts a comment
                    // like any '#'.
                    if (At(text, _pos + 1) == '[' && Has(Php80Up))
                    {
                        _pos += 2;
                        return Tokens.T_ATTRIBUTE;
                    }
                    return LexLineComment(text);

                case '/':
                    switch (At(text, _pos + 1))
                    {
                        case '/': return LexLineComment(text);
                        case '*':
                            var doc = At(text, _pos + 2) == '*' && IsWhitespace(At(text, _pos + 3));
                            _pos += doc ? 3 : 2;
                            return LexBlockComment(text, doc ? Tokens.T_DOC_COMMENT : Tokens.T_COMMENT);
                        case '=': _pos += 2; return Tokens.T_DIV_EQUAL;
                        default: _pos++; return Tokens.T_SLASH;
                    }

                case '?':
                    if (At(text, _pos + 1) == '>')
                    {
                        // "?>" with one line break after it
                        _pos += 2 + NewLineLength(text, _pos + 2);
                        // The top state is replaced, not popped. After __halt_compiler the text
                        // after "?>" is data rather than HTML.
                        State = _haltPending ? LexicalStates.ST_HALT_COMPILER : LexicalStates.INITIAL;
                        return Tokens.T_CLOSE_TAG;
                    }
                    // "?->" is recognised only from PHP 8.0; before that it reads as '?' followed
                    // by "->".
                    if (At(text, _pos + 1) == '-' && At(text, _pos + 2) == '>' && Has(Php80Up))
                    {
                        _pos += 3;
                        PushState(LexicalStates.ST_LOOKING_FOR_PROPERTY);
                        return Tokens.T_NULLSAFE_OBJECT_OPERATOR;
                    }
                    if (At(text, _pos + 1) == '?')
                    {
                        // "??=" is checked before "??", so the longest operator wins.
                        if (At(text, _pos + 2) == '=') { _pos += 3; return Tokens.T_COALESCEEQUAL; }
                        _pos += 2;
                        return Tokens.T_COALESCE;
                    }
                    _pos++;
                    return Tokens.T_QUESTION;

                case '{':
                    _pos++;
                    // '{' pushes a code state so the matching '}' pops back to whatever was below:
                    // plain code in code, or the string after "{$" inside a string.
                    PushState(LexicalStates.ST_IN_SCRIPTING);
                    return Tokens.T_LBRACE;

                case '}':
                    _pos++;
                    // PopState keeps the bottom state, so a stray '}' cannot empty the stack.
                    PopState();
                    return Tokens.T_RBRACE;

                case '(':
                    // A cast is tried first; where the parentheses do not hold a cast type, only
                    // '(' is read.
                    if (TryLexCast(text, out var cast)) return cast;
                    _pos++;
                    return Tokens.T_LPAREN;

                case ';':
                    _pos++;
                    // The ';' that ends "__halt_compiler();" makes the rest of the text data.
                    if (_haltPending) State = LexicalStates.ST_HALT_COMPILER;
                    return Tokens.T_SEMI;

                case '-':
                    switch (At(text, _pos + 1))
                    {
                        case '-': _pos += 2; return Tokens.T_DEC;
                        case '=': _pos += 2; return Tokens.T_MINUS_EQUAL;
                        case '>':
                            _pos += 2;
                            PushState(LexicalStates.ST_LOOKING_FOR_PROPERTY);
                            // The property state reads the following name as T_STRING, even where
                            // it is a keyword such as "class" or "list".
                            return Tokens.T_OBJECT_OPERATOR;
                        default: _pos++; return Tokens.T_MINUS;
                    }

                case '+':
                    switch (At(text, _pos + 1))
                    {
                        case '+': _pos += 2; return Tokens.T_INC;
                        case '=': _pos += 2; return Tokens.T_PLUS_EQUAL;
                        default: _pos++; return Tokens.T_PLUS;
                    }

                case '*':
                    if (At(text, _pos + 1) == '*')
                    {
                        if (At(text, _pos + 2) == '=') { _pos += 3; return Tokens.T_POW_EQUAL; }
                        _pos += 2;
                        return Tokens.T_POW;
                    }
                    if (At(text, _pos + 1) == '=') { _pos += 2; return Tokens.T_MUL_EQUAL; }
                    _pos++;
                    return Tokens.T_MUL;

                case '%':
                    if (At(text, _pos + 1) == '=') { _pos += 2; return Tokens.T_MOD_EQUAL; }
                    _pos++;
                    return Tokens.T_PERCENT;

                case '.':
                    // ".5" is a number, not a dot.
                    if (At(text, _pos + 1) >= '0' && At(text, _pos + 1) <= '9') return LexNumber(text);
                    // "..." is checked before ".=" and ".", so the longest match wins.
                    if (At(text, _pos + 1) == '.' && At(text, _pos + 2) == '.') { _pos += 3; return Tokens.T_ELLIPSIS; }
                    if (At(text, _pos + 1) == '=') { _pos += 2; return Tokens.T_CONCAT_EQUAL; }
                    _pos++;
                    return Tokens.T_DOT;

                case '=':
                    if (At(text, _pos + 1) == '=')
                    {
                        if (At(text, _pos + 2) == '=') { _pos += 3; return Tokens.T_IS_IDENTICAL; }
                        _pos += 2;
                        return Tokens.T_IS_EQUAL;
                    }
                    if (At(text, _pos + 1) == '>') { _pos += 2; return Tokens.T_DOUBLE_ARROW; }
                    _pos++;
                    return Tokens.T_EQ;

                case '!':
                    if (At(text, _pos + 1) == '=')
                    {
                        if (At(text, _pos + 2) == '=') { _pos += 3; return Tokens.T_IS_NOT_IDENTICAL; }
                        _pos += 2;
                        return Tokens.T_IS_NOT_EQUAL;
                    }
                    _pos++;
                    return Tokens.T_EXCLAM;

                case '<':
                    if (At(text, _pos + 1) == '<')
                    {
                        // Where "<<<" does not start a valid heredoc, it is read as "<<" and the
                        // third '<' becomes the next token.
                        if (At(text, _pos + 2) == '<' && TryLexHeredocStart(text, _pos, out var heredoc)) return heredoc;
                        if (At(text, _pos + 2) == '=') { _pos += 3; return Tokens.T_SL_EQUAL; }
                        _pos += 2;
                        return Tokens.T_SL;
                    }
                    if (At(text, _pos + 1) == '=')
                    {
                        if (At(text, _pos + 2) == '>') { _pos += 3; return Tokens.T_SPACESHIP; }
                        _pos += 2;
                        return Tokens.T_IS_SMALLER_OR_EQUAL;
                    }
                    // "<>" is another spelling of "!=" and gets the same token.
                    if (At(text, _pos + 1) == '>') { _pos += 2; return Tokens.T_IS_NOT_EQUAL; }
                    _pos++;
                    return Tokens.T_LT;

                case '>':
                    if (At(text, _pos + 1) == '>')
                    {
                        if (At(text, _pos + 2) == '=') { _pos += 3; return Tokens.T_SR_EQUAL; }
                        _pos += 2;
                        return Tokens.T_SR;
                    }
                    if (At(text, _pos + 1) == '=') { _pos += 2; return Tokens.T_IS_GREATER_OR_EQUAL; }
                    _pos++;
                    return Tokens.T_GT;

                case '&':
                    if (At(text, _pos + 1) == '&') { _pos += 2; return Tokens.T_BOOLEAN_AND; }
                    if (At(text, _pos + 1) == '=') { _pos += 2; return Tokens.T_AND_EQUAL; }
                    // '&' is consumed before looking ahead; the lookahead below moves nothing.
                    _pos++;
                    {
                        // The lookahead skips whitespace but not comments. Example: "& $x" and
                        // "&...$args" give the FOLLOWED token, "&& " never reaches here and "&
                        // foo()" gives the NOT_FOLLOWED one.
                        var after = SkipWhitespace(text, _pos);
                        return At(text, after) == '$' || StartsWith(text, after, "...")
                            ? Tokens.T_AMPERSAND_FOLLOWED_BY_VAR_OR_VARARG
                            : Tokens.T_AMPERSAND_NOT_FOLLOWED_BY_VAR_OR_VARARG;
                    }

                case '|':
                    if (At(text, _pos + 1) == '|') { _pos += 2; return Tokens.T_BOOLEAN_OR; }
                    if (At(text, _pos + 1) == '=') { _pos += 2; return Tokens.T_OR_EQUAL; }
                    _pos++;
                    // A single '|' is used in union types as well as for bitwise or.
                    return Tokens.T_PIPE;

                case '^':
                    if (At(text, _pos + 1) == '=') { _pos += 2; return Tokens.T_XOR_EQUAL; }
                    _pos++;
                    return Tokens.T_CARET;

                case ':':
                    if (At(text, _pos + 1) == ':') { _pos += 2; return Tokens.T_DOUBLE_COLON; }
                    _pos++;
                    return Tokens.T_COLON;

                case '\\': _pos++; return Tokens.T_NS_SEPARATOR;
                case ',': _pos++; return Tokens.T_COMMA;
                case ')': _pos++; return Tokens.T_RPAREN;
                case '[': _pos++; return Tokens.T_LBRACKET;
                case ']': _pos++; return Tokens.T_RBRACKET;
                case '~': _pos++; return Tokens.T_TILDE;
                case '@': _pos++; return Tokens.T_AT;

                default:
                    // Any other char is consumed as a one-char error token, so reading can go on
                    // after it.
                    _pos++;
                    return Tokens.T_ERROR;
            }
        }

        /// <summary>
        /// Reads a <c>//</c> or <c>#</c> comment up to the end of the line or to <c>?&gt;</c>, both left out.
        /// </summary>
        Tokens LexLineComment(ReadOnlySpan<char> text)
        {
            // Starts one past _pos, skipping '#' or the first '/'.
            var i = _pos + 1;
            // The comment stops before the line break, which becomes a whitespace token, and
            // before "?>", so the closing tag still ends the PHP code.
            while (i < text.Length && !IsNewLine(text[i]) && !(text[i] == '?' && At(text, i + 1) == '>'))
            {
                i++;
            }

            _pos = i;
            return Tokens.T_COMMENT;
        }

        /// <summary>
        /// Reads a block comment up to and including <c>*/</c>; where the text ends first, the comment goes on in
        /// <see cref="LexicalStates.ST_COMMENT"/> or <see cref="LexicalStates.ST_DOC_COMMENT"/>.
        /// </summary>
        Tokens LexBlockComment(ReadOnlySpan<char> text, Tokens token)
        {
            // From code, _pos is already past the opener; in ST_COMMENT or ST_DOC_COMMENT it is at
            // the start of the new text.
            var end = text.Slice(_pos).IndexOf("*/".AsSpan());
            if (end >= 0)
            {
                _pos += end + 2;
                // A continued comment that closes here returns to code by replacing the top state.
                if (State == LexicalStates.ST_COMMENT || State == LexicalStates.ST_DOC_COMMENT)
                {
                    State = LexicalStates.ST_IN_SCRIPTING;
                }
                return token;
            }

            // Only the first, unterminated piece reports the warning and changes state; later
            // pieces already run in a comment state and are not reported again.
            if (State == LexicalStates.ST_IN_SCRIPTING)
            {
                // The span runs from the comment start to the end of the text; the message
                // argument is one more than the number of line breaks LineBreaks finds before the
                // comment.
                _errors?.Error(new Span(_tokenStart + _positionShift, text.Length - _tokenStart), Warnings.UnterminatedComment,
                    (LineBreaks.Create(text.Slice(0, _tokenStart)).Count + 1).ToString());
                State = token == Tokens.T_DOC_COMMENT ? LexicalStates.ST_DOC_COMMENT : LexicalStates.ST_COMMENT;
            }

            // The rest of the text belongs to the comment.
            _pos = text.Length;
            return token;
        }

        Tokens LexVariable(ReadOnlySpan<char> text)
        {
            // The value is the name without '$': "$foo" gives "foo".
            var end = SkipLabel(text, _pos + 1);
            _value.String = Intern(text.Slice(_pos + 1, end - _pos - 1));
            _pos = end;
            return Tokens.T_VARIABLE;
        }

        /// <summary>
        /// Reads a name, a keyword or a magic constant.
        /// </summary>
        Tokens LexLabel(ReadOnlySpan<char> text)
        {
            var end = SkipLabel(text, _pos);
            var label = text.Slice(_pos, end - _pos);

            // Nothing longer than the longest keyword can be one, so the lookup string is not
            // built for long names.
            var str = label.Length <= MaxKeywordLength ? label.ToString() : null;
            // The table ignores case, so "ECHO" is a keyword too; a keyword of a newer version
            // than Features is read as a plain name.
            if (str != null && s_keywords.TryGetValue(str, out var keyword) && Has(keyword.Since))
            {
                var token = keyword.Token;
                switch (token)
                {
                    case Tokens.T_YIELD:
                        {
                            // "yield from"
                            var ws = SkipWhitespace(text, end);
                            // Needs at least one whitespace char between the words and a whole
                            // word "from"; the token then spans both words. Example: "yield  from
                            // $g" at 0 gives end 5, ws 7, and the token ends at 11.
                            if (ws > end && StartsWith(text, ws, "from") && !IsLabelChar(At(text, ws + 4)))
                            {
                                end = ws + 4;
                                token = Tokens.T_YIELD_FROM;
                            }
                            break;
                        }
                    case Tokens.T_ENUM:
                        {
                            // "enum Name", but not "enum extends" or "enum implements"
                            var ws = SkipWhitespace(text, end);
                            // Example: "enum Suit" is T_ENUM, while "enum(", "enum;" and "enum
                            // extends" are names; the length checks make "extendsX" still count as
                            // an enum name.
                            var nameEnd = SkipLabel(text, ws);
                            if (ws == end || nameEnd == ws || !IsLabelStart(text[ws]) ||
                                StartsWith(text, ws, "extends") && nameEnd - ws == 7 ||
                                StartsWith(text, ws, "implements") && nameEnd - ws == 10)
                            {
                                token = Tokens.T_STRING;
                            }
                            break;
                        }
                    // The lookahead skips whitespace and checks only for '('.
                    case Tokens.T_READONLY:
                        // readonly(...) calls a function of that name
                        if (At(text, SkipWhitespace(text, end)) == '(') token = Tokens.T_STRING;
                        break;
                    case Tokens.T_PRIVATE:
                    case Tokens.T_PROTECTED:
                    case Tokens.T_PUBLIC:
                        // "(set)" must follow with no space between, matched case-insensitively;
                        // the token then covers both, such as "private(set)".
                        if (StartsWith(text, end, "(set)") && Has(Php84Up))
                        {
                            end += 5;
                            token = token == Tokens.T_PRIVATE ? Tokens.T_PRIVATE_SET : token == Tokens.T_PROTECTED ? Tokens.T_PROTECTED_SET : Tokens.T_PUBLIC_SET;
                        }
                        break;
                    case Tokens.T_HALT_COMPILER:
                        // Only marks the halt as pending; the state changes at the next ';' or
                        // "?>".
                        _haltPending = true;
                        break;
                }

                _pos = end;
                return token;
            }

            // Uses the string table where there is one, otherwise reuses the string built for the
            // keyword lookup, otherwise makes one.
            _value.String = _stringTable?.Add(label) ?? str ?? label.ToString();
            _pos = end;
            return Tokens.T_STRING;
        }

        /// <summary>
        /// Reads a cast like <c>(int)</c> or <c>( string )</c>.
        /// </summary>
        bool TryLexCast(ReadOnlySpan<char> text, out Tokens token)
        {
            token = default;
            // Only spaces and tabs may stand inside the parentheses, so "( int )" is a cast but a
            // line break inside is not.
            var start = SkipSpacesAndTabs(text, _pos + 1);
            var end = SkipLabel(text, start);
            // Seven chars is the longest cast type ("integer", "boolean").
            if (end == start || end - start > 7)
            {
                return false;
            }

            var close = SkipSpacesAndTabs(text, end);
            if (At(text, close) != ')')
            {
                return false;
            }

            // Case-insensitive: "(INT)" is a cast; "(Foo)" returns false and the caller reads a
            // plain '('.
            switch (text.Slice(start, end - start).ToString().ToLowerInvariant())
            {
                case "int": case "integer": token = Tokens.T_INT_CAST; break;
                case "bool": case "boolean": token = Tokens.T_BOOL_CAST; break;
                case "float": case "double": case "real": token = Tokens.T_DOUBLE_CAST; break;
                case "string": case "binary": token = Tokens.T_STRING_CAST; break;
                case "array": token = Tokens.T_ARRAY_CAST; break;
                case "object": token = Tokens.T_OBJECT_CAST; break;
                case "unset": token = Tokens.T_UNSET_CAST; break;
                default: return false;
            }

            // On success _pos moves past ')'; on failure it is not touched.
            _pos = close + 1;
            return true;
        }

        #endregion

        #region Numbers

        Tokens LexNumber(ReadOnlySpan<char> text)
        {
            var start = _pos;
            var c1 = char.ToLowerInvariant(At(text, start + 1));
            // A prefix counts only with a valid digit after it: "0x1F" is hex 31 and "0o17" octal
            // 15, while "0x" alone is read as 0 and then the name "x".
            if (text[start] == '0' && (c1 == 'x' || c1 == 'b' || c1 == 'o') && IsDigit(At(text, start + 2), c1 == 'x' ? 16 : c1 == 'b' ? 2 : 8))
            {
                var radix = c1 == 'x' ? 16 : c1 == 'b' ? 2 : 8;
                _pos = SkipDigits(text, start + 2, radix);
                return IntegerToken(text.Slice(start + 2, _pos - start - 2), radix);
            }

            // decimal integer, float or octal integer
            var i = SkipDigits(text, start, 10);
            // From here the literal is decimal, a float or an octal with a leading zero; ".5" gets
            // no digits from SkipDigits because it starts at the dot.
            var isFloat = false;
            // A dot that starts "..." is not a decimal point, so "1..." reads as 1 and an
            // ellipsis.
            if (At(text, i) == '.' && !(At(text, i + 1) == '.' && At(text, i + 2) == '.'))
            {
                // "1." and "1.5" and ".5"
                isFloat = true;
                // "1." is a float with no digits after the point.
                i = IsDigit(At(text, i + 1), 10) ? SkipDigits(text, i + 1, 10) : i + 1;
            }

            var e = char.ToLowerInvariant(At(text, i));
            // The exponent needs a digit after an optional sign; "1e" stays the integer 1 and "e"
            // becomes a name.
            if (e == 'e')
            {
                var j = i + 1;
                if (At(text, j) == '+' || At(text, j) == '-') j++;
                if (IsDigit(At(text, j), 10))
                {
                    isFloat = true;
                    i = SkipDigits(text, j, 10);
                }
            }

            _pos = i;
            // The digits are the whole literal. Without a float part, a leading zero means octal
            // of the rest: "017" gives IntegerToken("17", 8), which is 15, while "0" alone stays
            // decimal.
            var digits = text.Slice(start, i - start);
            if (isFloat)
            {
                // Underscores are removed before parsing, and the invariant culture makes '.' the
                // decimal point: "1_000.5" gives 1000.5.
                _value.Double = double.Parse(RemoveUnderscores(digits), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture);
                return Tokens.T_DNUMBER;
            }

            // a leading zero makes an octal number
            return digits.Length > 1 && digits[0] == '0'
                ? IntegerToken(digits.Slice(1), 8)
                : IntegerToken(digits, 10);
        }

        /// <summary>
        /// Any radix other than 2, 8 and 10 is treated as 16.
        /// </summary>
        static bool IsDigit(char c, int radix)
        {
            switch (radix)
            {
                case 2: return c == '0' || c == '1';
                case 8: return c >= '0' && c <= '7';
                case 10: return c >= '0' && c <= '9';
                default: return (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F');
            }
        }

        /// <summary>
        /// Skips digits; an underscore counts where a digit follows it.
        /// </summary>
        static int SkipDigits(ReadOnlySpan<char> text, int index, int radix)
        {
            // octal literals written with a leading zero may show the digits 8 and 9, read as invalid
            var digitRadix = radix == 8 ? 10 : radix;
            // An underscore counts only where a digit follows, so "1__2" stops after "1" and "1_"
            // leaves "_" for the next token.
            while (index < text.Length && (IsDigit(text[index], digitRadix) || (text[index] == '_' && IsDigit(At(text, index + 1), digitRadix))))
            {
                index++;
            }
            return index;
        }

        static string RemoveUnderscores(ReadOnlySpan<char> digits) => digits.IndexOf('_') < 0 ? digits.ToString() : digits.ToString().Replace("_", "");

        /// <summary>
        /// An integer literal; one that does not fit <see cref="long"/> becomes a float, as in PHP.
        /// </summary>
        Tokens IntegerToken(ReadOnlySpan<char> digits, int radix)
        {
            // value holds the exact long until it would overflow; dvalue is built alongside as a
            // double for radixes other than 10.
            long value = 0;
            double dvalue = 0;
            var overflow = false;
            foreach (var c in digits)
            {
                if (c == '_') continue;
                // Letters map to 10 and up; only valid after the caller has checked the digits for
                // the radix.
                var d = c <= '9' ? c - '0' : char.ToLowerInvariant(c) - 'a' + 10;
                if (d >= radix) d = 0;  // invalid digit
                dvalue = dvalue * radix + d;
                if (!overflow)
                {
                    // The test is value * radix + d > long.MaxValue, rearranged so it cannot
                    // overflow itself; once it trips, value stops changing.
                    if (value > (long.MaxValue - d) / radix) overflow = true;
                    else value = value * radix + d;
                }
            }

            if (overflow)
            {
                // Decimal overflow is parsed again for the nearest double: "9223372036854775808"
                // gives about 9.22E18. Other radixes use dvalue: "0xFFFFFFFFFFFFFFFF" gives about
                // 1.8447E19.
                _value.Double = radix == 10
                    ? double.Parse(RemoveUnderscores(digits), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture)
                    : dvalue;
                return Tokens.T_DNUMBER;
            }

            _value.Long = value;
            return Tokens.T_LNUMBER;
        }

        #endregion

        #region Strings

        /// <summary>
        /// Reads a single-quoted string whose content starts at <paramref name="contentStart"/>. A string that the
        /// text ends in goes on in <see cref="LexicalStates.ST_SINGLE_QUOTES"/>.
        /// </summary>
        Tokens LexSingleQuoted(ReadOnlySpan<char> text, int contentStart)
        {
            var i = contentStart;
            while (i < text.Length && text[i] != '\'')
            {
                // A backslash skips the next char so "\'" does not end the string; a backslash as
                // the last char moves only one.
                i += text[i] == '\\' && i + 1 < text.Length ? 2 : 1;
            }

            // In ST_SINGLE_QUOTES this call continues a string from an earlier text, starting at
            // the beginning of the new text.
            var continued = State == LexicalStates.ST_SINGLE_QUOTES;
            _value.String = UnescapeSingleQuoted(text.Slice(contentStart, Math.Min(i, text.Length) - contentStart));

            if (i < text.Length)
            {
                _pos = i + 1;
                // Example: "'ab" at the end of a line gives T_ENCAPSED_AND_WHITESPACE "ab" and
                // pushes the state; the next line "cd';" then gives T_CONSTANT_ENCAPSED_STRING
                // "cd" and pops back.
                if (continued) PopState();
                return Tokens.T_CONSTANT_ENCAPSED_STRING;
            }

            _pos = text.Length;
            // The state is pushed only once; middle pieces keep it.
            if (!continued) PushState(LexicalStates.ST_SINGLE_QUOTES);
            return Tokens.T_ENCAPSED_AND_WHITESPACE;
        }

        static string UnescapeSingleQuoted(ReadOnlySpan<char> text)
        {
            if (text.IndexOf('\\') < 0)
            {
                return text.ToString();
            }

            var sb = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                // Only "\\" and "\'" are escapes: "it\'s" gives "it's", while "a\nb" keeps its
                // backslash.
                if (text[i] == '\\' && i + 1 < text.Length && (text[i + 1] == '\\' || text[i + 1] == '\''))
                {
                    i++;
                }
                sb.Append(text[i]);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Reads <c>"</c> at <see cref="_pos"/>: a whole string where it has no interpolation, otherwise the quote alone.
        /// </summary>
        Tokens LexDoubleQuoted(ReadOnlySpan<char> text)
        {
            var contentStart = _pos + 1;
            var i = contentStart;
            // A prescan finds whether the string closes before any interpolation.
            while (i < text.Length && text[i] != '"')
            {
                if (text[i] == '\\' && i + 1 < text.Length) { i += 2; continue; }
                if (InterpolationLength(text, i) != 0) break;
                i++;
            }

            if (i < text.Length && text[i] == '"')
            {
                _value.String = Unescape(text.Slice(contentStart, i - contentStart), '"');
                _pos = i + 1;
                // A string without interpolation is read whole as one constant, its escapes
                // replaced.
                return Tokens.T_CONSTANT_ENCAPSED_STRING;
            }

            // Otherwise only the quote is returned and _pos goes back to the content, which
            // LexQuoted reads in the pushed state. Example: "a$b" gives the quote, "a", $b and the
            // closing quote; an unclosed string also ends up here.
            _pos = contentStart;
            PushState(LexicalStates.ST_DOUBLE_QUOTES);
            return Tokens.T_DOUBLE_QUOTES;
        }

        /// <summary>
        /// Whether an interpolation starts at <paramref name="index"/>: <c>$name</c>, <c>${</c> or <c>{$</c>.
        /// </summary>
        static int InterpolationLength(ReadOnlySpan<char> text, int index)
        {
            var c = text[index];
            // Returns 1 or 0 and is used as a yes/no test.
            if (c == '$' && (IsLabelStart(At(text, index + 1)) || At(text, index + 1) == '{')) return 1;
            if (c == '{' && At(text, index + 1) == '$') return 1;
            return 0;
        }

        /// <summary>
        /// Reads the content of a double-quoted or backquoted string: text, an interpolation, or the closing quote.
        /// </summary>
        Tokens LexQuoted(ReadOnlySpan<char> text, char quote)
        {
            if (text[_pos] == quote)
            {
                _pos++;
                // The closing quote pops back to the state the string was opened in and returns
                // the same token as the opening quote.
                PopState();
                return quote == '"' ? Tokens.T_DOUBLE_QUOTES : Tokens.T_BACKQUOTE;
            }

            if (TryLexInterpolation(text, out var token))
            {
                return token;
            }

            var i = _pos;
            while (i < text.Length && text[i] != quote)
            {
                if (text[i] == '\\' && i + 1 < text.Length) { i += 2; continue; }
                // The first char has already failed TryLexInterpolation (such as "$5" or "{x"), so
                // the scan looks for an interpolation only from the second char on; this ensures
                // the token is never empty.
                if (i > _pos && InterpolationLength(text, i) != 0) break;
                i++;
            }

            // Passing the quote lets "\"" or "\`" unescape to the quote itself.
            _value.String = Unescape(text.Slice(_pos, i - _pos), quote);
            _pos = i;
            return Tokens.T_ENCAPSED_AND_WHITESPACE;
        }

        /// <summary>
        /// Reads an interpolation in a string: <c>$name</c>, <c>${</c> or <c>{$</c>.
        /// </summary>
        bool TryLexInterpolation(ReadOnlySpan<char> text, out Tokens token)
        {
            var c = text[_pos];
            if (c == '$' && IsLabelStart(At(text, _pos + 1)))
            {
                token = LexVariable(text);

                // "$a[..]", "$a->b", "$a?->b"
                if (At(text, _pos) == '[')
                {
                    // "$a[" continues with the offset read by LexVarOffset.
                    PushState(LexicalStates.ST_VAR_OFFSET);
                }
                else if ((StartsWith(text, _pos, "->") && IsLabelStart(At(text, _pos + 2))) ||
                         (StartsWith(text, _pos, "?->") && IsLabelStart(At(text, _pos + 3))))
                {
                    // Only "->" or "?->" followed by a name starts a property; "$a->" followed by
                    // anything else stays text.
                    PushState(LexicalStates.ST_LOOKING_FOR_PROPERTY);
                }
                return true;
            }

            if (c == '$' && At(text, _pos + 1) == '{')
            {
                _pos += 2;
                PushState(LexicalStates.ST_LOOKING_FOR_VARNAME);
                token = Tokens.T_DOLLAR_OPEN_CURLY_BRACES;
                return true;
            }

            if (c == '{' && At(text, _pos + 1) == '$')
            {
                _pos++;
                // Only '{' is consumed; the '$' is read next as code, and the matching '}' pops
                // back to the string.
                PushState(LexicalStates.ST_IN_SCRIPTING);
                token = Tokens.T_CURLY_OPEN;
                return true;
            }

            token = default;
            return false;
        }

        /// <summary>
        /// Reads the name after <c>-&gt;</c>; <c>false</c> where something else follows and the state was left.
        /// </summary>
        bool TryLexProperty(ReadOnlySpan<char> text, out Tokens token)
        {
            var c = text[_pos];
            // True where the state below is a string or heredoc state rather than code, that is,
            // for "$a->b" inside a string.
            var inString = _states.Count > 1 && _states[_states.Count - 2] != LexicalStates.ST_IN_SCRIPTING && _states[_states.Count - 2] != LexicalStates.INITIAL;

            // In code, whitespace between "->" and the name is its own token; in a string it is
            // text and ends the lookup.
            if (IsWhitespace(c) && !inString)
            {
                _pos = SkipWhitespace(text, _pos);
                token = Tokens.T_WHITESPACE;
                return true;
            }

            // A further "->" is read without leaving the state.
            if (StartsWith(text, _pos, "->"))
            {
                _pos += 2;
                token = Tokens.T_OBJECT_OPERATOR;
                return true;
            }

            if (StartsWith(text, _pos, "?->"))
            {
                _pos += 3;
                token = Tokens.T_NULLSAFE_OBJECT_OPERATOR;
                return true;
            }

            // Any other char leaves the state before it is read. So inside a string "$a->b->c"
            // gives $a, "->", "b" and then the text "->c", while in code each "->" pushes the
            // state again.
            PopState();

            if (IsLabelStart(c))
            {
                var end = SkipLabel(text, _pos);
                _value.String = Intern(text.Slice(_pos, end - _pos));
                _pos = end;
                token = Tokens.T_STRING;
                return true;
            }

            // False makes Lex read the same char with the state now on top, as for "$a->$b" or
            // "$a->{...}".
            token = default;
            return false;
        }

        /// <summary>
        /// Reads the name after <c>${</c>; <c>false</c> where an expression follows instead.
        /// </summary>
        bool TryLexVarName(ReadOnlySpan<char> text, out Tokens token)
        {
            // The top is turned into code either way, so the matching '}' pops back to the string.
            State = LexicalStates.ST_IN_SCRIPTING;

            var end = SkipLabel(text, _pos);
            // Example: "${a}" and "${a[0]}" give T_STRING_VARNAME "a", while "${a . 'x'}" returns
            // false and "a" is read again as code.
            if (end > _pos && IsLabelStart(text[_pos]) && (At(text, end) == '[' || At(text, end) == '}'))
            {
                _value.String = Intern(text.Slice(_pos, end - _pos));
                _pos = end;
                token = Tokens.T_STRING_VARNAME;
                return true;
            }

            token = default;
            return false;
        }

        /// <summary>
        /// Reads the offset in <c>"$a[...]"</c>.
        /// </summary>
        Tokens LexVarOffset(ReadOnlySpan<char> text)
        {
            var c = text[_pos];
            if (c >= '0' && c <= '9')
            {
                // SkipLabel takes letters too, so "0x1A" or "1a" is one token.
                var end = SkipLabel(text, _pos);   // digits, or a hex or binary number
                var digits = text.Slice(_pos, end - _pos);
                _value.String = digits.ToString();
                // Only a number without a leading zero, or a single digit, also gets a Long; "01"
                // keeps only the string and Long stays 0. TryParse leaves 0 where the text is not
                // a valid long.
                if (digits.Length == 1 || digits[0] != '0')
                {
                    long.TryParse(_value.String, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out _value.Long);
                }
                _pos = end;
                return Tokens.T_NUM_STRING;
            }

            if (c == '$' && IsLabelStart(At(text, _pos + 1)))
            {
                return LexVariable(text);
            }

            // An unquoted name, as in "$a[key]", is read as a string key.
            if (IsLabelStart(c))
            {
                var end = SkipLabel(text, _pos);
                _value.String = Intern(text.Slice(_pos, end - _pos));
                _pos = end;
                return Tokens.T_STRING;
            }

            _pos++;
            switch (c)
            {
                // '[' and '-' (as in "$a[-1]") keep the state, ']' closes the offset, and any
                // other char, such as a space or quote, ends it with an error token.
                case '[': return Tokens.T_LBRACKET;
                case '-': return Tokens.T_MINUS;
                case ']':
                    PopState();
                    return Tokens.T_RBRACKET;
                default:
                    // not allowed in the offset
                    PopState();
                    return Tokens.T_ERROR;
            }
        }

        /// <summary>
        /// Replaces the escape sequences of a double-quoted string, backquoted string or heredoc
        /// (<paramref name="quote"/> is <c>"</c>, <c>`</c> or <c>\0</c>).
        /// </summary>
        static string Unescape(ReadOnlySpan<char> text, char quote)
        {
            if (text.IndexOf('\\') < 0)
            {
                return text.ToString();
            }

            var sb = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                var c = text[i];
                // A backslash as the very last char is kept as it is.
                if (c != '\\' || i + 1 == text.Length)
                {
                    sb.Append(c);
                    continue;
                }

                var n = text[++i];
                switch (n)
                {
                    case 'n': sb.Append('\n'); break;
                    case 't': sb.Append('\t'); break;
                    case 'r': sb.Append('\r'); break;
                    case 'v': sb.Append('\v'); break;
                    case 'e': sb.Append('\x1b'); break;
                    case 'f': sb.Append('\f'); break;
                    case '\\': sb.Append('\\'); break;
                    case '$': sb.Append('$'); break;
                    case 'x':
                    case 'X':
                        {
                            int value = 0, count = 0;
                            // At most two hex digits: "\x41" gives 'A', "\x4G" gives char 4
                            // followed by "G", and "\xZ" is kept as written.
                            while (count < 2 && IsDigit(At(text, i + 1), 16))
                            {
                                value = value * 16 + HexValue(text[++i]);
                                count++;
                            }
                            if (count == 0) sb.Append('\\').Append(n);
                            else sb.Append((char)value);
                            break;
                        }
                    case 'u':
                        {
                            // \u{1F600}
                            var close = At(text, i + 1) == '{' ? text.Slice(i + 2).IndexOf('}') : -1;
                            int codepoint = 0;
                            var valid = close > 0;
                            for (int k = 0; valid && k < close; k++)
                            {
                                var h = text[i + 2 + k];
                                // The range test inside the loop stops a long digit run before the
                                // int can overflow.
                                if (!IsDigit(h, 16) || codepoint > 0x10FFFF) valid = false;
                                else codepoint = codepoint * 16 + HexValue(h);
                            }
                            // Surrogate halves and values past U+10FFFF are kept as written text.
                            if (valid && codepoint <= 0x10FFFF && (codepoint < 0xD800 || codepoint > 0xDFFF))
                            {
                                sb.Append(char.ConvertFromUtf32(codepoint));
                                i += close + 2;
                            }
                            else
                            {
                                sb.Append('\\').Append(n);
                            }
                            break;
                        }
                    default:
                        // Up to three octal digits; the value keeps only its low byte: "\101"
                        // gives 'A' (65) and "\777" gives 511 & 255, which is 255.
                        if (n >= '0' && n <= '7')
                        {
                            int value = n - '0', count = 1;
                            while (count < 3 && IsDigit(At(text, i + 1), 8))
                            {
                                value = value * 8 + (text[++i] - '0');
                                count++;
                            }
                            sb.Append((char)(value & 0xFF));
                        }
                        else if (n == quote && quote != '\0')
                        {
                            sb.Append(n);
                        }
                        else
                        {
                            // Unknown escapes stay as written, such as "\q".
                            sb.Append('\\').Append(n);
                        }
                        break;
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Callers pass only chars already checked with IsDigit for radix 16.
        /// </summary>
        static int HexValue(char c) => c <= '9' ? c - '0' : char.ToLowerInvariant(c) - 'a' + 10;

        #endregion

        #region Heredoc

        /// <summary>
        /// Reads <c>&lt;&lt;&lt;LABEL</c>, <c>&lt;&lt;&lt;"LABEL"</c> or <c>&lt;&lt;&lt;'LABEL'</c> and the line break after it.
        /// </summary>
        /// <param name="text">The text.</param>
        /// <param name="index">Index of <c>&lt;&lt;&lt;</c>.</param>
        /// <param name="token"><see cref="Tokens.T_START_HEREDOC"/>.</param>
        bool TryLexHeredocStart(ReadOnlySpan<char> text, int index, out Tokens token)
        {
            // The token is set before any return; on failure _pos is untouched, so the caller can
            // read the same text another way.
            token = Tokens.T_START_HEREDOC;
            if (!StartsWith(text, index, "<<<"))
            {
                return false;
            }

            // Spaces and tabs may follow "<<<" before the label.
            var i = SkipSpacesAndTabs(text, index + 3);
            var quote = At(text, i);
            // A single-quoted label opens a nowdoc; a double-quoted one is a heredoc like an
            // unquoted one.
            var nowdoc = quote == '\'';
            if (quote == '\'' || quote == '"') i++;
            else quote = '\0';

            if (!IsLabelStart(At(text, i)))
            {
                return false;
            }

            var labelEnd = SkipLabel(text, i);
            var label = text.Slice(i, labelEnd - i).ToString();
            i = labelEnd;
            if (quote != '\0')
            {
                // The closing quote must match the opening one: "<<<'EOT" fails.
                if (At(text, i) != quote) return false;
                i++;
            }

            // A line break must follow the label at once: "<<<EOT x" is no heredoc.
            var nl = NewLineLength(text, i);
            if (nl == 0)
            {
                return false;
            }

            // The token covers everything through the line break; with a 'b' prefix it starts at
            // the 'b', since _tokenStart is not moved.
            _pos = i + nl;
            // The indentation is found now by scanning ahead. When reading line by line the
            // closing label is usually in a later text, so the indentation is 0 there.
            _heredocs.Add(new HeredocLabel(label, nowdoc, FindClosingIndentation(text, _pos, label)));
            PushState(nowdoc ? LexicalStates.ST_NOWDOC : LexicalStates.ST_HEREDOC);
            // The value is the label without quotes.
            _value.String = label;
            return true;
        }

        /// <summary>
        /// Length of the closing label at the line that starts at <paramref name="index"/>, its indentation included;
        /// 0 where the line does not close the heredoc.
        /// </summary>
        static int ClosingLabelLength(ReadOnlySpan<char> text, int index, string label)
        {
            var i = SkipSpacesAndTabs(text, index);
            // The label is compared case-sensitively and may be followed by anything but a label
            // char: "EOT;" closes "EOT" but "EOTX" does not. Example: "    EOT;" returns 4 + 3,
            // which is 7.
            if (i + label.Length <= text.Length && text.Slice(i, label.Length).SequenceEqual(label.AsSpan()) && !IsLabelChar(At(text, i + label.Length)))
            {
                return i + label.Length - index;
            }
            return 0;
        }

        /// <summary>
        /// Finds the closing label after <paramref name="index"/> and gets its indentation, 0 where it is not found.
        /// </summary>
        static int FindClosingIndentation(ReadOnlySpan<char> text, int index, string label)
        {
            for (var i = index; i < text.Length;)
            {
                if (ClosingLabelLength(text, i, label) != 0)
                {
                    // Spaces and tabs count one each: "  EOT" gives 2.
                    return SkipSpacesAndTabs(text, i) - i;
                }

                // next line
                var nl = text.Slice(i).IndexOfAny('\n', '\r');
                if (nl < 0) break;
                i += nl + NewLineLength(text, i + nl);
            }
            return 0;
        }

        Tokens LexHeredoc(ReadOnlySpan<char> text)
        {
            var heredoc = _heredocs[_heredocs.Count - 1];

            // The closing label counts only at the start of a line.
            if (IsLineStart(text, _pos))
            {
                var closing = ClosingLabelLength(text, _pos, heredoc.Label);
                if (closing != 0)
                {
                    _pos += closing;
                    // Both stacks pop together, so _heredocs stays in step with the heredoc
                    // states.
                    _heredocs.RemoveAt(_heredocs.Count - 1);
                    PopState();
                    return Tokens.T_END_HEREDOC;
                }
            }

            // A nowdoc has no interpolation, so its body is text up to the closing line.
            if (!heredoc.IsNowdoc && TryLexInterpolation(text, out var token))
            {
                return token;
            }

            // text up to an interpolation or to the line of the closing label
            var i = _pos;
            // Set when the scan stops because the next line closes the heredoc, so HeredocValue
            // drops the line break before it.
            var closes = false;
            while (i < text.Length)
            {
                var nl = NewLineLength(text, i);
                if (nl != 0)
                {
                    i += nl;
                    // The scan stops at the start of the closing line, which the next call reads
                    // as T_END_HEREDOC.
                    if (ClosingLabelLength(text, i, heredoc.Label) != 0)
                    {
                        closes = true;
                        break;
                    }
                    continue;
                }

                if (!heredoc.IsNowdoc)
                {
                    // A backslash skips the next char, unless that is a line break, so a backslash
                    // at a line end cannot hide the next line from the closing-label check.
                    if (text[i] == '\\' && i + 1 < text.Length && !IsNewLine(text[i + 1])) { i += 2; continue; }
                    // The first char is not checked because TryLexInterpolation has just failed
                    // there, so the token is never empty.
                    if (i > _pos && InterpolationLength(text, i) != 0) break;
                }
                i++;
            }

            // A piece that starts a line has its first line's indentation removed too; one that
            // starts after an interpolation does not.
            _value.String = HeredocValue(text.Slice(_pos, i - _pos), IsLineStart(text, _pos), closes, heredoc);
            _pos = i;
            return Tokens.T_ENCAPSED_AND_WHITESPACE;
        }

        /// <summary>
        /// The value of a piece of a heredoc body: the indentation of the closing label is removed from its lines,
        /// the line break before the closing label is left out and escapes are replaced.
        /// </summary>
        static string HeredocValue(ReadOnlySpan<char> text, bool atLineStart, bool closes, HeredocLabel heredoc)
        {
            if (closes)
            {
                // the last line break belongs to the closing label
                var len = text.Length;
                // Removes "\n", "\r\n" or "\r", one line break only, from the value; the token
                // span still includes it.
                if (len > 0 && text[len - 1] == '\n') len--;
                if (len > 0 && text[len - 1] == '\r') len--;
                text = text.Slice(0, len);
            }

            var sb = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length;)
            {
                if (atLineStart)
                {
                    // At most the closing label's indentation is removed from each line, fewer
                    // where the line has less. Example: indentation 4 and lines "    a" and "
                    // b" give "a" and "  b".
                    for (int k = 0; k < heredoc.Indentation && i < text.Length && (text[i] == ' ' || text[i] == '\t'); k++) i++;
                    atLineStart = false;
                    continue;
                }

                var c = text[i++];
                sb.Append(c);
                // A new line starts after "\n" or after a "\r" not followed by "\n", so "\r\n"
                // counts once.
                if (c == '\n' || (c == '\r' && At(text, i) != '\n'))
                {
                    atLineStart = true;
                }
            }

            var value = sb.ToString();
            // Escapes are replaced after the indentation is removed; '\0' makes no quote
            // escapable.
            return heredoc.IsNowdoc ? value : Unescape(value.AsSpan(), '\0');
        }

        #endregion

        #region Keywords

        /// <summary>
        /// A keyword token and the version flags it exists in.
        /// </summary>
        readonly struct Keyword
        {
            public readonly Tokens Token;
            public readonly LanguageFeatures Since;

            public Keyword(Tokens token, LanguageFeatures since)
            {
                Token = token;
                Since = since;
            }
        }

        /// <summary>
        /// The length of "__halt_compiler", the longest name in the table.
        /// </summary>
        const int MaxKeywordLength = 15;    // __halt_compiler

        /// <summary>
        /// Built once, when the type is first used, and shared by every lexer.
        /// </summary>
        static readonly Dictionary<string, Keyword> s_keywords = CreateKeywords();

        static Dictionary<string, Keyword> CreateKeywords()
        {
            // A keyword marked all is always on, because the constructor always leaves some flag
            // of LanguageFeatures.Latest in Features.
            var all = LanguageFeatures.Latest;
            // Each mask removes the flags of the versions before the named one, so for example
            // php81 holds only the versions from 8.1 on.
            var php74 = all & ~LanguageFeatures.Php73Set;
            var php80 = all & ~LanguageFeatures.Php74Set;
            var php81 = all & ~LanguageFeatures.Php80Set;
            var php84 = all & ~LanguageFeatures.Php83Set;

            // Keywords and magic constants match in any case, such as "Function" or "__class__".
            // Dictionary.Add throws on a name added twice, which would make the type fail to
            // initialize.
            var keywords = new Dictionary<string, Keyword>(StringComparer.OrdinalIgnoreCase);
            void Add(string name, Tokens token, LanguageFeatures since) => keywords.Add(name, new Keyword(token, since));

            Add("abstract", Tokens.T_ABSTRACT, all);
            Add("and", Tokens.T_LOGICAL_AND, all);
            Add("array", Tokens.T_ARRAY, all);
            Add("as", Tokens.T_AS, all);
            Add("break", Tokens.T_BREAK, all);
            Add("callable", Tokens.T_CALLABLE, all);
            Add("case", Tokens.T_CASE, all);
            Add("catch", Tokens.T_CATCH, all);
            Add("class", Tokens.T_CLASS, all);
            Add("clone", Tokens.T_CLONE, all);
            Add("const", Tokens.T_CONST, all);
            Add("continue", Tokens.T_CONTINUE, all);
            Add("declare", Tokens.T_DECLARE, all);
            Add("default", Tokens.T_DEFAULT, all);
            // "die" and "exit" give the same token.
            Add("die", Tokens.T_EXIT, all);
            Add("do", Tokens.T_DO, all);
            Add("echo", Tokens.T_ECHO, all);
            Add("else", Tokens.T_ELSE, all);
            Add("elseif", Tokens.T_ELSEIF, all);
            Add("empty", Tokens.T_EMPTY, all);
            Add("enddeclare", Tokens.T_ENDDECLARE, all);
            Add("endfor", Tokens.T_ENDFOR, all);
            Add("endforeach", Tokens.T_ENDFOREACH, all);
            Add("endif", Tokens.T_ENDIF, all);
            Add("endswitch", Tokens.T_ENDSWITCH, all);
            Add("endwhile", Tokens.T_ENDWHILE, all);
            // From PHP 8.1; LexLabel also requires a following name before "enum" counts as a
            // keyword.
            Add("enum", Tokens.T_ENUM, php81);
            Add("eval", Tokens.T_EVAL, all);
            Add("exit", Tokens.T_EXIT, all);
            Add("extends", Tokens.T_EXTENDS, all);
            Add("final", Tokens.T_FINAL, all);
            Add("finally", Tokens.T_FINALLY, all);
            // From PHP 7.4; in older versions "fn" is a plain name.
            Add("fn", Tokens.T_FN, php74);
            Add("for", Tokens.T_FOR, all);
            Add("foreach", Tokens.T_FOREACH, all);
            Add("function", Tokens.T_FUNCTION, all);
            Add("global", Tokens.T_GLOBAL, all);
            Add("goto", Tokens.T_GOTO, all);
            Add("if", Tokens.T_IF, all);
            Add("implements", Tokens.T_IMPLEMENTS, all);
            Add("include", Tokens.T_INCLUDE, all);
            Add("include_once", Tokens.T_INCLUDE_ONCE, all);
            Add("instanceof", Tokens.T_INSTANCEOF, all);
            Add("insteadof", Tokens.T_INSTEADOF, all);
            Add("interface", Tokens.T_INTERFACE, all);
            Add("isset", Tokens.T_ISSET, all);
            Add("list", Tokens.T_LIST, all);
            // From PHP 8.0.
            Add("match", Tokens.T_MATCH, php80);
            Add("namespace", Tokens.T_NAMESPACE, all);
            Add("new", Tokens.T_NEW, all);
            Add("or", Tokens.T_LOGICAL_OR, all);
            Add("print", Tokens.T_PRINT, all);
            Add("private", Tokens.T_PRIVATE, all);
            Add("protected", Tokens.T_PROTECTED, all);
            Add("public", Tokens.T_PUBLIC, all);
            // From PHP 8.1; LexLabel turns it back into a name before '('.
            Add("readonly", Tokens.T_READONLY, php81);
            Add("require", Tokens.T_REQUIRE, all);
            Add("require_once", Tokens.T_REQUIRE_ONCE, all);
            Add("return", Tokens.T_RETURN, all);
            Add("static", Tokens.T_STATIC, all);
            Add("switch", Tokens.T_SWITCH, all);
            Add("throw", Tokens.T_THROW, all);
            Add("trait", Tokens.T_TRAIT, all);
            Add("try", Tokens.T_TRY, all);
            Add("unset", Tokens.T_UNSET, all);
            Add("use", Tokens.T_USE, all);
            Add("var", Tokens.T_VAR, all);
            Add("while", Tokens.T_WHILE, all);
            Add("xor", Tokens.T_LOGICAL_XOR, all);
            Add("yield", Tokens.T_YIELD, all);
            // Reading this keyword makes LexLabel set _haltPending.
            Add("__halt_compiler", Tokens.T_HALT_COMPILER, all);
            Add("__CLASS__", Tokens.T_CLASS_C, all);
            Add("__TRAIT__", Tokens.T_TRAIT_C, all);
            Add("__FUNCTION__", Tokens.T_FUNC_C, all);
            Add("__METHOD__", Tokens.T_METHOD_C, all);
            Add("__LINE__", Tokens.T_LINE, all);
            Add("__FILE__", Tokens.T_FILE, all);
            Add("__DIR__", Tokens.T_DIR, all);
            Add("__NAMESPACE__", Tokens.T_NS_C, all);
            // From PHP 8.4.
            Add("__PROPERTY__", Tokens.T_PROPERTY_C, php84);

            return keywords;
        }

        #endregion
    }
}
