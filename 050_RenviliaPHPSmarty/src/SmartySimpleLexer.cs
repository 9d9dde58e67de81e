/*
 * Turns Smarty text into tokens one at a time. Each GetNextToken call skips whitespace, stores the
 * span of the next token in _token, moves _position past it and returns its kind, and GetTokenText
 * and GetTokenPosition then read that stored span. Start sets the text and starting index and
 * clears the token. The protected fields and yyless let a derived lexer read the current span and
 * rewind the scan position to combine several tokens into one.
 */
using System;
using Renvilia.PHP.Text;

namespace Renvilia.PHP.Smarty
{
    /// <summary>
    /// Lexer implementing basic language tokenization.
    /// It extracts delimiters, strings, variables, numbers, and identifiers.
    /// </summary>
    public class SmartySimpleLexer : ISmartyLexer
    {
        public const string OpenSeparator = "{";
        public const string CloseSeparator = "}";
        public const string OpenComment = "{*";
        public const string CloseComment = "*}";
        /// <summary>
        /// _token is Span.Invalid when there is no current token, which is the case before the
        /// first call and after End. _position is the next unscanned index and may equal the text
        /// length.
        /// </summary>
        protected string _text = string.Empty;
        protected Span _token = Span.Invalid;
        protected int _position = 0;

        public static bool IsWhitespace(char chr)
        {
            return chr == ' ' || chr == '\t' || chr == '\r' || chr == '\n';
        }

        public static bool IsDigit(char chr)
        {
            return chr >= '0' && chr <= '9';
        }

        /// <summary>
        /// Only ASCII letters, digits and underscore count, so any other letter falls through to a
        /// one-character delimiter.
        /// </summary>
        public static bool IsAlphaNumeric(char chr)
        {
            return (chr >= 'a' && chr <= 'z') ||
                   (chr >= 'A' && chr <= 'Z') ||
                   chr == '_' ||
                   IsDigit(chr);
        }

        /// <summary>
        /// Separator kinds map to their separator text and the other kinds to their name. Aliases
        /// in SmartyTokens share values and so share cases, while kinds with no case throw.
        /// </summary>
        public static string TokenToString(SmartyTokens token)
        {
            switch (token)
            {
                case SmartyTokens.Delimiter:
                    return "Delimiter";
                case SmartyTokens.Type:
                    return "Type";
                case SmartyTokens.Operator:
                    return "Operator";
                case SmartyTokens.LogicOperator:
                    return "LogicOperator";
                case SmartyTokens.Keyword:
                    return "Keyword";
                case SmartyTokens.ModifierKeyword:
                    return "ModifierKeyword";
                case SmartyTokens.Variable:
                    return "Variable";
                case SmartyTokens.String:
                    return "String";
                case SmartyTokens.Number:
                    return "Number";
                case SmartyTokens.Comment:
                    return "Comment";
                case SmartyTokens.Identifier:
                    return "Identifier";
                case SmartyTokens.End:
                    return "End";
                case SmartyTokens.OpenSeparator:
                    return OpenSeparator;
                case SmartyTokens.CloseSeparator:
                    return CloseSeparator;

                default:
                    throw new InvalidOperationException("Unknown token.");

            }
        }

        public void Start(string text, int pos)
        {
            _text = text;
            _position = pos;
            _token = Span.Invalid;
        }

        public virtual SmartyTokens GetNextToken()
        {
            while (_position < _text.Length && IsWhitespace(_text[_position]))
            {
                _position += 1;
            }

            // The token is cleared before End is returned, so after End GetTokenText gives an
            // empty string.
            _token = Span.Invalid;

            if (_position >= _text.Length)
            {
                return SmartyTokens.End;
            }

            // Comments are tested before the open separator because the comment opener starts with
            // it.
            if (IsComment(_text, _position))
            {
                return ProcessComment();
            }

            if (IsOpenSeparator(_text, _position))
            {
                return ProcessOpenSeparator();
            }

            if (IsCloseSeparator(_text, _position))
            {
                return ProcessCloseSeparator();
            }

            if (IsString(_text[_position]))
            {
                return ProcessString(_text[_position]);
            }

            if (_text[_position] == '$')
            {
                // The variable span starts at the dollar sign, so "$x.y" yields Variable "$x" and
                // then the delimiter ".". A lone "$" is a one-character Variable.
                return ProcessText(_position + 1, IsAlphaNumeric, SmartyTokens.Variable);
            }

            // A leading zero goes to ProcessNumber to allow a hex prefix. Other numbers take only
            // decimal digits, so "1.5" becomes Number, Delimiter, Number.
            if (_text[_position] == '0')
            {
                return ProcessNumber();
            }

            if (IsDigit(_text[_position]))
            {
                return ProcessText(_position, IsDigit, SmartyTokens.Number);
            }

            // Digits were handled above, so identifiers here begin with a letter or underscore.
            if (IsAlphaNumeric(_text[_position]))
            {
                return ProcessText(_position, IsAlphaNumeric, SmartyTokens.Identifier);
            }

            return ProcessDelimiter();
        }

        public virtual Span GetTokenPosition()
        {
            return _token;
        }

        public string GetTokenText()
        {
            if (!_token.IsValid)
            {
                return string.Empty;
            }

            return _text.Substring(_token.Start, _token.Length);
        }

        private SmartyTokens ProcessString(char terminal)
        {
            var end = _position + 1;

            // A backslash consumes the next character, so an escaped quote does not end the
            // string, and an unterminated string runs to the end of the text. For 'ab' at 0, end
            // stops at 3 on the closing quote and becomes 4, giving a span of length 4.
            while (end < _text.Length && _text[end] != terminal)
            {
                if (_text[end++] == '\\' && end < _text.Length)
                {
                    end++;
                }
            }

            // Skip terminal if any
            if (end < _text.Length)
            {
                end++;
            }

            _token = new Span(_position, end - _position);
            _position = end;

            return SmartyTokens.String;
        }

        private SmartyTokens ProcessText(int startPos, Func<char, bool> selector, SmartyTokens token)
        {
            var end = startPos;

            while (end < _text.Length && selector(_text[end]))
            {
                end++;
            }

            // The span starts at _position, not startPos, so skipped prefix characters such as "$"
            // or "0x" belong to the token.
            _token = new Span(_position, end - _position);
            _position = end;

            return token;
        }

        private SmartyTokens ProcessNumber()
        {
            if ((_position + 1 < _text.Length))
            {
                if (_text[_position + 1] == 'x' ||
                    _text[_position + 1] == 'X')
                {
                    // After "0x" only decimal digits are read: "0x12" is one four-character
                    // Number, and "0x" alone is a two-character one.
                    return ProcessText(_position + 2, IsDigit, SmartyTokens.Number);
                }
            }

            return ProcessText(_position, IsDigit, SmartyTokens.Number);
        }

        private SmartyTokens ProcessDelimiter()
        {
            // Every other character is a single-character delimiter, and SmartyLexer combines
            // sequences of them into operators through yyless.
            _token = new Span(_position, 1);
            _position++;
            return SmartyTokens.Delimiter;
        }

        private SmartyTokens ProcessOpenSeparator()
        {
            _token = new Span(_position, 1);
            _position++;
            return SmartyTokens.OpenSeparator;
        }

        private SmartyTokens ProcessCloseSeparator()
        {
            _token = new Span(_position, 1);
            _position++;
            return SmartyTokens.CloseSeparator;
        }

        private SmartyTokens ProcessComment()
        {
            // Searching from the asterisk of the opener lets "{*}" close itself: the close is
            // found at 1, giving a span of length 3. An unclosed comment runs to the end of the
            // text.
            var endPos = _text.IndexOf(CloseComment, _position + OpenComment.Length - 1 /* "*, at the end of "{*" is meaningless */);

            _token = new Span(_position, (endPos == -1 ? _text.Length : endPos + CloseComment.Length) - _position);
            _position = endPos == -1 ? _text.Length : endPos + CloseComment.Length;

            return SmartyTokens.Comment;
        }

        /// <summary>
        /// Nothing checks pos, and SmartyLexer passes either a token's start or a matched end
        /// position.
        /// </summary>
        protected void yyless(int pos)
        {
            // Leave _token untouched, SmartyLexer needs position of last match
            _position = pos;
        }

        private static bool IsString(char chr)
        {
            switch (chr)
            {
                case '"':
                case '\'':
                case '`':
                    return true;

                default:
                    return false;
            }
        }

        private bool IsComment(string str, int pos)
        {
            return str.ContainsAt(OpenComment, pos);
        }

        private static bool IsDelimiter(char chr)
        {
            return !IsWhitespace(chr) && !IsAlphaNumeric(chr);
        }

        private bool IsOpenSeparator(string str, int pos)
        {
            return str.ContainsAt(OpenSeparator, pos);
        }

        private bool IsCloseSeparator(string str, int pos)
        {
            return str.ContainsAt(CloseSeparator, pos);
        }
    }
}
