/*
 * Finds the span to reformat after a character is typed by reading tokens backwards from the token
 * at the typed position until it reaches the start of the enclosing statement. GetFormatRange
 * drives the walk, and the Skip helpers jump over whole bracketed groups so nested code is taken
 * in as one piece. The range always ends just past the typed position. The cursor is never reset,
 * so a second GetFormatRange call resumes where the first one stopped.
 */
using System;

using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;
using Renvilia.PHP.Formatter.Settings;
using Renvilia.PHP.Formatter.Visitor;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.CodeSense.Parser;

namespace Renvilia.PHP.Formatter
{
    /// <summary>
    /// Walks the tokens backwards from the typed position and finds the range to be formatted.
    /// </summary>
    public class FormatOnTypeHelper
    {
        public TokensBuffer TokensBuffer { get; }

        /// <summary>
        /// Index of the earliest token taken into the range, or -1 while none has been taken.
        /// </summary>
        int _start;
        int _tokenIndex;
        readonly int _end;

        bool TokensAvailable => _tokenIndex >= 0;
        int PreviousTokenIndex => _tokenIndex + 1;
        
        Tokens Read() => _tokenIndex < 0 ? TokensBuffer[0].Token : TokensBuffer[_tokenIndex--].Token;
        
        Tokens Peek() => _tokenIndex < 0 ? TokensBuffer[0].Token : TokensBuffer[_tokenIndex].Token;

        /// <summary>
        /// Consumes the token only when it matches, after skipping whitespace and comments; otherwise the position
        /// stays where it was.
        /// </summary>
        bool Read(Tokens t)
        {
            SkipIgnored();
            if (Peek() == t)
            {
                Skip();
                return true;
            }
            return false;
        }

        void Skip() => _tokenIndex--;

        void Back() => _tokenIndex++;

        public FormatOnTypeHelper(TokensBuffer tokens, int position)
        {
            TokensBuffer = tokens;
            _start = -1;
            _end = position;
            _tokenIndex = tokens.FindTokenAt(position);
        }

        Span Done()
        {
            if (_start >= 0)
            {
                var spanStart = TokensBuffer[_start].Span;

                // The end is exclusive, so adding one keeps the character at _end inside the
                // range.
                return Span.FromBounds(spanStart.Start, _end + 1);
            }
            else
            {
                var spanStart = TokensBuffer[PreviousTokenIndex].Span;

                return Span.FromBounds(spanStart.Start, _end + 1);
            }
        }

        void SkipIgnored()
        {
            if (!Skip(Peek()))
                return;

            // Stops on the first token that is not whitespace or a comment and steps back so it is read again.
            while (TokensAvailable)
            {
                if (!Skip(Read()))
                {
                    Back();
                    return;
                }
            }
        }

        static bool Skip(Tokens t)
        {
            if ((t == Tokens.T_WHITESPACE) || (t == Tokens.T_COMMENT) || (t == Tokens.T_DOC_COMMENT))
                return true;

            return false;
        }

        void SkipParens(int level = 0)
        {
            while (TokensAvailable)
            {
                // Reading backwards, ')' opens a group and '(' closes it; started with level 1
                // after a ')', the loop stops on the matching '(', so for 'f(a(b))' the level goes
                // 1, 2, 1, 0.
                switch (Read())
                {
                    case Tokens.T_LPAREN: level--; break;
                    case Tokens.T_RPAREN: level++; break;
                    default: break;
                }
                if (level == 0)
                    return;
            }
        }

        void SkipBraces(int level = 0)
        {
            while (TokensAvailable)
            {
                // Same counting as SkipParens; the interpolation openers '{$' and '${' also count
                // as openers because their groups end with a plain '}'.
                switch (Read())
                {
                    case Tokens.T_LBRACE:
                    case Tokens.T_CURLY_OPEN:
                    case Tokens.T_DOLLAR_OPEN_CURLY_BRACES:
                        level--;
                        break;
                    case Tokens.T_RBRACE:
                        level++;
                        break;
                    default: break;
                }

                if (level == 0)
                    return;
            }
        }

        void SkipBrackets(int level = 0)
        {
            while (TokensAvailable)
            {
                var t = Read();
                if (t == Tokens.T_LBRACKET)
                    level--;
                else if (t == Tokens.T_RBRACKET)
                    level++;

                if (level == 0)
                    return;
            }
        }

        /// <summary>
        /// Looks at what precedes an already consumed '{'. After 'as' it extends the range to that
        /// token and returns false. After ')' it skips the parameter list and an optional 'use
        /// (...)' list, and returns true only when 'function' or 'fn' comes before, with _start
        /// moved to that keyword.
        /// </summary>
        bool ContinueAfterLeftBrace()
        {
            if (Read(Tokens.T_AS))
                _start = PreviousTokenIndex;
            else if (Read(Tokens.T_RPAREN))
            {
                SkipParens(1);
                if (Read(Tokens.T_USE) && Read(Tokens.T_RPAREN))
                    SkipParens(1);
                if (Read(Tokens.T_FUNCTION) || Read(Tokens.T_FN))
                {
                    _start = PreviousTokenIndex;
                    return true;
                }
            }
            return false;
        }

        public Span GetFormatRange()
        {
            while (TokensAvailable)
            {
                switch (Read())
                {
                    // A closing paren or bracket pulls the whole group into the range, so _start
                    // then lands on the opening token.
                    case Tokens.T_RPAREN:
                        SkipParens(1);
                        break;
                    case Tokens.T_RBRACKET:
                        SkipBrackets(1);
                        break;
                    case Tokens.T_SEMI:
                        // A ';' met before any significant token is taken into the range; one met
                        // later ends the previous statement, so the walk stops.
                        if (_start >= 0)
                            return Done();
                        break;
                    case Tokens.T_LBRACE:
                        if (_start >= 0 && !this.ContinueAfterLeftBrace())
                            return Done();
                        break;
                    case Tokens.T_RBRACE:
                        // After skipping a braced block, a range already started stops unless the
                        // block was a closure body. A walk that began at the '}' stops only when
                        // it was a closure, so the range covers the closure from its keyword.
                        if (_start >= 0)
                        {
                            SkipBraces(1);
                            if (!this.ContinueAfterLeftBrace())
                                return Done();
                        }
                        else
                        {
                            SkipBraces(1);
                            if (this.ContinueAfterLeftBrace())
                                return Done();
                        }
                        break;
                    case Tokens.T_OBJECT_OPERATOR:
                    case Tokens.T_NULLSAFE_OBJECT_OPERATOR:
                    case Tokens.T_DOUBLE_COLON:
                        // Access operators are not taken at the start of a range. Once a range
                        // exists they end it, and a '->' or '?->' right before also ends the walk,
                        // with the range starting at that operator.
                        if (_start >= 0)
                            return Done();
                        else if (Read(Tokens.T_OBJECT_OPERATOR) || Read(Tokens.T_NULLSAFE_OBJECT_OPERATOR))
                            return Done();
                        continue;

                    // Skip non-processed tokens at the beginning
                    case Tokens.T_WHITESPACE:
                    case Tokens.T_COMMENT:
                    case Tokens.T_DOC_COMMENT:
                    case Tokens.T_OPEN_TAG:
                        continue;
                }
                // Any other token extends the range back to itself.
                _start = PreviousTokenIndex;
            }
            return Done();
        }
    }
}
