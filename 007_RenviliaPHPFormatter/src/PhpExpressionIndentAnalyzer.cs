/*
 * Computes the indentation level at a source position inside a PHP expression by re-scanning the
 * tokens from the expression's start up to that position. A cursor over the token buffer advances
 * through Read, which also counts line changes. Opening brackets, member-access chains and array
 * values record a pending indent change in _nextLineIndent, and NewLine applies it to _indent when
 * the next line begins. InsideExpression drives the scan and hands off to InsideMember and
 * InsideArrayValue, which call back into InsideExpression for bracketed arguments. GetIndentOnPos
 * resets all state, runs the scan, then adjusts for the token at the position itself.
 */
using Renvilia.PHP.CodeSense.Parser;
using Renvilia.PHP.Formatter.Helpers;
using Renvilia.PHP.Syntax;
using System;

namespace Renvilia.PHP.Formatter
{
    public class PhpExpressionIndentAnalyzer
    {
        /// <summary>
        /// Expression start position; every scan restarts from the token found here.
        /// </summary>
        readonly int _start;
        int _tokenIndex;
        /// <summary>
        /// Token index where the scan stops, taken from the position passed to GetIndentOnPos.
        /// </summary>
        int _end;
        Func<int, int> _getLineFromPos;
        /// <summary>
        /// Indent level in force on the current line; Dedent and negative pending changes clamp it
        /// at 0.
        /// </summary>
        int _indent;
        /// <summary>
        /// Line the cursor is on, advanced by NewLine one step per detected line change rather than
        /// read back from positions.
        /// </summary>
        int _line;
        int _startLine;
        /// <summary>
        /// Pending change for the next line: raised by openers, lowered by closers, then applied
        /// and cleared in NewLine.
        /// </summary>
        int _nextLineIndent;

        public TokensBuffer TokensBuffer { get; }

        /// <summary>
        /// No more tokens to process.
        /// </summary>
        bool Done => _tokenIndex >= _end;

        void ProcessNewLine(TokenInfo t)
        {
            if (IsNewLine(t))
            {
                NewLine(t);
            }
        }
        bool IsNewLine(TokenInfo t)
        {
            // A token starts a new line if it begins past the tracked line or its own text
            // contains a line feed, which catches whitespace tokens spanning the break.
            return _getLineFromPos(t.Span.Start) > _line || TokensBuffer.GetText(t.Span).Contains("\n");
        }

        public bool FollowsNewLine => IsNewLine(PeekNextNotIgnoredTokenInfo());

        /// <summary>
        /// Every consumed token passes through here so line tracking sees it; the cursor moves
        /// before NewLine runs, so a look-ahead inside NewLine starts at the following token.
        /// </summary>
        Tokens Read()
        {
            TokenInfo t = TokensBuffer[_tokenIndex++];
            ProcessNewLine(t);
            return t.Token;
        }

        /// <summary>
        /// Whitespace and comments are the tokens skipped by SkipIgnored and the not-ignored
        /// look-ahead; PeekNextNotWhitespace and LookbackNonWhitespaceToken use the separate
        /// IsWhitespace test instead.
        /// </summary>
        static bool Skip(Tokens t) => t == Tokens.T_WHITESPACE || t == Tokens.T_COMMENT;

        private void SkipIgnored()
        {
            while (!Done)
            {
                if (Skip(Peek()))
                {
                    Read();
                    continue;
                }
                break;
            }
        }

        /// <summary>
        /// Consumes leading whitespace and comments together with the token only when the next
        /// significant token matches; otherwise the cursor stays put.
        /// </summary>
        private bool Read(Tokens t)
        {
            if (PeekNextNotIgnored() == t)
            {
                SkipIgnored();
                Read();
                return true;
            }
            return false;
        }

        TokenInfo PeekTokenInfo() => TokensBuffer[_tokenIndex];
        Tokens Peek() => PeekTokenInfo().Token;

        /// <summary>
        /// Get next none-ignored token without changing the cursor.
        /// </summary>
        TokenInfo PeekNextNotIgnoredTokenInfo()
        {
            int i = _tokenIndex;
            for (; i < TokensBuffer.Count; i++)
            {
                if (!Skip(TokensBuffer[i].Token))
                {
                    return TokensBuffer[i];
                }
            }

            return TokensBuffer[i];
        }
        Tokens PeekNextNotIgnored() => PeekNextNotIgnoredTokenInfo().Token;

        Tokens PeekNextNotWhitespace()
        {
            for (int i = _tokenIndex; i < TokensBuffer.Count; i++)
            {
                if (!TokensBuffer[i].Token.IsWhitespace())
                {
                    return TokensBuffer[i].Token;
                }
            }

            return TokensBuffer[TokensBuffer.Count].Token;
        }

        Tokens LookbackNonWhitespaceToken()
        {
            // Starts two behind the cursor because _tokenIndex - 1 is the token just read (the
            // comma in InsideExpression), so this finds the token before it.
            int i = _tokenIndex - 2;
            for (; i >= 0; i--)
            {
                if (!TokensBuffer[i].Token.IsWhitespace())
                {
                    return TokensBuffer[i].Token;
                }
            }

            return TokensBuffer[i].Token;
        }
        /// <param name="tokens">Parser-driven token source.</param>
        /// <param name="position">Start position of the analyzed expression.</param>
        public PhpExpressionIndentAnalyzer(TokensBuffer tokens, int position)
        {
            TokensBuffer = tokens;
            _start = position;
            // Reset overwrites this cursor on every GetIndentOnPos call.
            _tokenIndex = tokens.FindTokenAt(position);
        }

        void IndentOnNextLine() => _nextLineIndent++;
        void DedentOnNextLine() => _nextLineIndent--;
        void Indent() => _indent++;
        void Dedent() => _indent = Math.Max(0, _indent - 1);
        void Reset(Func<int, int> getLineFromPos, int end)
        {
            // All state is rebuilt here, so each call scans again from the expression start.
            _tokenIndex = TokensBuffer.FindTokenAt(_start);
            _end = TokensBuffer.FindTokenAt(end);
            _line = _startLine = getLineFromPos(_start);
            _getLineFromPos = getLineFromPos;
            _indent = 0;
            _nextLineIndent = 0;
        }

        void NewLine(TokenInfo t)
        {
            _line++;
            if (_nextLineIndent != 0)
            {
                // A positive pending count adds only one level however many brackets opened, while
                // a negative count removes that many levels, clamped at 0. Example: `foo(bar(`
                // leaves +2, so the next line gets indent 1; `))` at indent 1 leaves -2 and gives
                // 0.
                int lineDiff = -_nextLineIndent;
                _indent = _nextLineIndent > 0
                    ? _indent + 1
                    : Math.Max(0, _indent - lineDiff);
                _nextLineIndent = 0;
            }

            // The first line after the start line is a continuation: if nothing has indented it
            // yet, it gets level 1 unless it starts with `(`, `;`, `[` or `{`; for a whitespace
            // token the decision uses the next non-whitespace token.
            if (_startLine + 1 == _line)
            {
                Tokens x = t.Token;
                if (t.IsWhitespace)
                {
                    x = PeekNextNotWhitespace();
                }
                bool incIndent = true;
                switch (x)
                {
                    case Tokens.T_LPAREN:
                    case Tokens.T_SEMI:
                    case Tokens.T_LBRACKET:
                    case Tokens.T_LBRACE:
                        incIndent = false;
                        break;
                }

                if (incIndent && _indent == 0)
                {
                    _indent++;
                }
            }
        }

        /// <summary>
        /// Entered when the next significant token is `-&gt;`, `::` or `?-&gt;`. A chain broken
        /// before an operator gets +1 pending, applied when the whitespace before the operator is
        /// read. After each member name that +1 is undone as -1 pending, and the next operator on a
        /// new line cancels it again, so each chained line stays one level in. Example: `$a`,
        /// newline `-&gt;b()`, newline `-&gt;c()` puts both chain lines at level 1.
        /// </summary>
        void InsideMember()
        {
            var newline = false;
            if (FollowsNewLine)
            {
                IndentOnNextLine();
                newline = true;
            }
            SkipIgnored();
            var read = Read();
            if (!IsMemberAccessOperator(read))
            {
                return;
            }
            while (!Done)
            {
                if (Read(Tokens.T_VARIABLE) || Read(Tokens.T_STRING))
                {
                    // Call arguments: InsideExpression with level 1 returns as soon as the
                    // matching close bracket brings the level to 0.
                    if (Read(Tokens.T_LPAREN))
                    {
                        IndentOnNextLine();
                        InsideExpression(true, 1);
                    }
                    if (newline)
                    {
                        DedentOnNextLine();
                    }
                }
                if (IsMemberAccessOperator(PeekNextNotIgnored()))
                {
                    if (newline || FollowsNewLine)
                    {
                        IndentOnNextLine();
                        newline = true;
                    }
                    SkipIgnored();
                    Read();
                    continue;
                }
                break;
            }
        }
        /// <summary>
        /// Handles the value after `=&gt;`, consuming nothing if `=&gt;` is not next. A value
        /// starting on a new line is indented one level, and that is undone as -1 pending when the
        /// value ends at a comma or just before a closing `]` or `)`. Brackets inside the value are
        /// scanned recursively, so their commas do not end it.
        /// </summary>
        void InsideArrayValue()
        {
            bool newline = false;
            if (!Read(Tokens.T_DOUBLE_ARROW))
            {
                return;
            }
            if (FollowsNewLine)
            {
                IndentOnNextLine();
                newline = true;
            }
            while (!Done)
            {
                Tokens t = Read();
                switch (t)
                {
                    case Tokens.T_COMMA:
                        if (newline)
                        {
                            DedentOnNextLine();
                        }
                        return;
                    case Tokens.T_LPAREN:
                    case Tokens.T_LBRACKET:
                        IndentOnNextLine();
                        InsideExpression(true, 1);
                        break;
                }
                switch (PeekNextNotIgnored())
                {
                    case Tokens.T_RBRACKET:
                    case Tokens.T_RPAREN:
                        if (newline)
                        {
                            DedentOnNextLine();
                        }
                        return;
                }
            }
        }

        bool IsMemberAccessOperator(Tokens t)
        {
            switch (t)
            {
                case Tokens.T_OBJECT_OPERATOR:
                case Tokens.T_DOUBLE_COLON:
                case Tokens.T_NULLSAFE_OBJECT_OPERATOR:
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Analyzes tokens of the expression and detects where
        /// indent block starts(this is on every `(`, `[` and '{').
        /// </summary>
        public void InsideExpression(bool finishOnLevel0 = false, int level = 0)
        {
            while (!Done)
            {
                Tokens t = Read();
                switch (t)
                {
                    case Tokens.T_LBRACE:
                        // An opening brace at top level on a line that is already indented, such
                        // as a continuation line, adds neither depth nor pending indent, so the
                        // brace body is not indented twice.
                        bool alreadyIndented =
                            level == 0
                            && _indent > 0;
                        if (!alreadyIndented)
                        {
                            IndentOnNextLine();
                            level++;
                        }
                        break;
                    case Tokens.T_LPAREN:
                    case Tokens.T_LBRACKET:
                    case Tokens.T_ATTRIBUTE:
                        IndentOnNextLine();
                        level++;
                        break;
                    case Tokens.T_RPAREN:
                    case Tokens.T_RBRACKET:
                    case Tokens.T_RBRACE:
                        // Closers lower both the bracket depth and the next line's indent; with
                        // finishOnLevel0 the scan returns at the bracket that closes the one
                        // opened before the call.
                        level--;
                        DedentOnNextLine();
                        if (finishOnLevel0 && level == 0)
                        {
                            return;
                        }
                        break;
                    case Tokens.T_COMMA:
                        // At a line-ending comma at a depth not below the current indent, any
                        // pending change is discarded when the token before the comma is `)`.
                        if (FollowsNewLine && level >= _indent)
                        {
                            // this is top level does not have to indent next line
                            if (LookbackNonWhitespaceToken() == Tokens.T_RPAREN)
                            {
                                _nextLineIndent = 0;
                            }
                        }
                        break;
                }

                // After each token, member access and `=>` go to their own scanners, which consume
                // the operator and what follows before the loop resumes.
                Tokens sn = PeekNextNotIgnored();
                if (IsMemberAccessOperator(sn))
                {
                    InsideMember();
                    continue;
                }
                if (sn == Tokens.T_DOUBLE_ARROW)
                {
                    InsideArrayValue();
                    continue;
                }
            }
        }

        public int GetIndentOnPos(int pos)
        {
            return GetIndentOnPos(
                (int x) => TokensBuffer[TokensBuffer.FindTokenAt(x)].Line,
                pos
            );
        }

        /// <summary>
        /// Gets indentation level on position <paramref name="pos"/>.
        /// </summary>
        /// <param name="getLineFromPos">The line at the specified source position.</param>
        /// <param name="pos">A source position within range [start;end].</param>
        /// <returns>An indent level starting from <c>0</c>.</returns>
        /// <remarks>
        /// If it's called multiple times, each next <paramref name="pos"/>
        /// must be greater or equal to the previously given <paramref name="pos"/>.
        /// </remarks>
        public int GetIndentOnPos(Func<int, int> getLineFromPos, int pos)
        {
            // pos also sets the stop index, so the scan covers only the tokens before the one at
            // pos.
            Reset(getLineFromPos, pos);
            InsideExpression();
            TokenInfo tokenInfo = PeekTokenInfo();
            // The token at pos was not read by the scan, so its line change is applied here;
            // whitespace and comments at pos do not trigger it.
            if (!Skip(tokenInfo.Token))
            {
                if (IsNewLine(tokenInfo))
                {
                    NewLine(tokenInfo);
                }
            }

            // Decrease the indentation on the end of the block by 1 level:
            //      func(
            //          [x, <-- indent level 2
            //          ] <-- indenet level 1
            //      );
            switch (tokenInfo.Token)
            {
                case Tokens.T_RPAREN:
                case Tokens.T_LBRACE:
                case Tokens.T_RBRACE:
                case Tokens.T_RBRACKET:
                case Tokens.T_SEMI:
                    // Dedent clamps at 0, so a `;` or `}` on a level-0 line stays at 0.
                    Dedent();
                    break;
            }

            return _indent;
        }
    }
}
