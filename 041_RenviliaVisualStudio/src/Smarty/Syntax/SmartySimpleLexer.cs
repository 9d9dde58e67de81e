/*
 * Splits Smarty tag text into tokens by scanning forward from a start offset. It skips whitespace,
 * then recognises comments, braces, quoted strings, $ variables, numbers and identifiers, and
 * turns any other character into a one-character Delimiter. The shared state is _text, _position
 * (the next scan offset) and _token (the span of the last token). Start must be called before
 * GetNextToken. GetTokenText and GetTokenPosition describe the token last returned, and yyless
 * lets a subclass move the scan position back after reading ahead.
 */
using Renvilia.PHP.Text;
using Renvilia.VisualStudio.Editor.Htmlx;
using System;

namespace Renvilia.VisualStudio.Smarty.Syntax {
    public interface ISmartyLexer {
        void Start(string text, int pos);

        SmartyTokens GetNextToken();

        Span GetTokenPosition();

        string GetTokenText();
    }

    public enum SmartyTokens {
        Delimiter,
        Type,
        Operator,
        LogicOperator,
        Keyword,
        ModifierKeyword,

        Variable,
        String,
        Number,
        Comment,
        Identifier,
        OpenSeparator, CloseSeparator,

        End
    }

    public class SmartySimpleLexer : ISmartyLexer {
        public const string OpenSeparator = "{";
        public const string CloseSeparator = "}";
        public const string OpenComment = "{*";
        public const string CloseComment = "*}";

        protected int _position = 0;
        protected string _text = String.Empty;
        /// <summary>
        /// Set to Invalid by Start and at the beginning of each GetNextToken, so after End
        /// GetTokenText returns an empty string.
        /// </summary>
        protected Span _token = Span.Invalid;

        public SmartySimpleLexer() { }

        public static bool IsWhitespace(char chr) {
            return chr == ' ' || chr == '\t' || chr == '\r' || chr == '\n';
        }

        public static bool IsDigit(char chr) {
            return chr >= '0' && chr <= '9';
        }

        /// <summary>
        /// ASCII only: a non-ASCII letter falls through to ProcessDelimiter as a one-character
        /// Delimiter.
        /// </summary>
        public static bool IsAlphaNumeric(char chr) {
            return chr == '_' || (chr >= 'a' && chr <= 'z') || (chr >= 'A' && chr <= 'Z') || (chr >= '0' && chr <= '9');
        }

        static bool IsString(char chr) {
            return chr == '\'' || chr == '"' || chr == '`';
        }

        bool IsComment(string str, int pos) {
            return str.ContainsAt(OpenComment, pos);
        }

        static bool IsDelimiter(char chr) {
            return !IsWhitespace(chr) && !IsAlphaNumeric(chr);
        }

        bool IsOpenSeparator(string str, int pos) {
            return str.ContainsAt(OpenSeparator, pos);
        }

        bool IsCloseSeparator(string str, int pos) {
            return str.ContainsAt(CloseSeparator, pos);
        }

        /// <summary>
        /// OpenSeparator and CloseSeparator render as their brace text, and the others as their
        /// enum names; any other value throws.
        /// </summary>
        public static string TokenToString(SmartyTokens token) {
            switch (token) {
                case SmartyTokens.Delimiter: return "Delimiter";
                case SmartyTokens.Type: return "Type";
                case SmartyTokens.Operator: return "Operator";
                case SmartyTokens.LogicOperator: return "LogicOperator";
                case SmartyTokens.Keyword: return "Keyword";
                case SmartyTokens.ModifierKeyword: return "ModifierKeyword";
                case SmartyTokens.Variable: return "Variable";
                case SmartyTokens.String: return "String";
                case SmartyTokens.Number: return "Number";
                case SmartyTokens.Comment: return "Comment";
                case SmartyTokens.Identifier: return "Identifier";
                case SmartyTokens.End: return "End";
                case SmartyTokens.OpenSeparator: return OpenSeparator;
                case SmartyTokens.CloseSeparator: return CloseSeparator;

                default: throw new InvalidOperationException("Unknown token.");
            }
        }

        public void Start(string text, int pos) {
            _text = text;
            _position = pos;
            _token = Span.Invalid;
        }

        /// <summary>
        /// Scans from after the opening quote; a backslash skips the next character. For 'a\'b' at
        /// offset 0, the escaped quote at 3 is skipped and the scan stops at 5, giving span (0,6).
        /// </summary>
        private SmartyTokens ProcessString(char terminal) {
            var position = _position + 1;

            while (position < _text.Length && _text[position] != terminal) {
                if (_text[position++] == '\\' && position < _text.Length) {
                    position++;
                }
            }

            // Includes the closing quote; an unterminated string runs to the end of the text
            // without one.
            if (position < _text.Length) {
                position++;
            }

            _token = new Span(_position, position - _position);
            _position = position;

            return SmartyTokens.String;
        }

        /// <summary>
        /// Scanning begins at startPos, but the span begins at _position, so prefix characters
        /// skipped via startPos ("$" or "0x") are part of the token.
        /// </summary>
        private SmartyTokens ProcessText(int startPos, Func<char, bool> selector, SmartyTokens token) {
            var position = startPos;

            while (position < _text.Length && selector(_text[position])) {
                position++;
            }

            _token = new Span(_position, position - _position);
            _position = position;
            return token;
        }

        private SmartyTokens ProcessNumber() {
            // After the prefix, only decimal digits are consumed: for "0x1F" the token is "0x1"
            // (length 3), and "F" is read next as an Identifier.
            if (_position + 1 < _text.Length && (_text[_position + 1] == 'x' || _text[_position + 1] == 'X')) {
                return ProcessText(_position + 2, IsDigit, SmartyTokens.Number);
            } else {
                return ProcessText(_position, IsDigit, SmartyTokens.Number);
            }
        }

        private SmartyTokens ProcessDelimiter() {
            _token = new Span(_position, 1);
            _position++;
            return SmartyTokens.Delimiter;
        }

        private SmartyTokens ProcessOpenSeparator() {
            _token = new Span(_position, 1);
            _position++;
            return SmartyTokens.OpenSeparator;
        }

        private SmartyTokens ProcessCloseSeparator() {
            _token = new Span(_position, 1);
            _position++;
            return SmartyTokens.CloseSeparator;
        }

        private SmartyTokens ProcessComment() {
            // The search starts at the "*" of "{*", so "{*}" closes itself: end is the start + 1
            // and the length is 3. An unterminated comment runs to the end of the text.
            var end = _text.IndexOf(CloseComment, _position + OpenComment.Length - 1);

            _token = new Span(_position, (end == -1 ? _text.Length : end + CloseComment.Length) - _position);
            _position = (end == -1 ? _text.Length : end + CloseComment.Length);

            return SmartyTokens.Comment;
        }

        /// <summary>
        /// Moves only the next scan offset; _token keeps describing the last token read.
        /// </summary>
        protected void yyless(int pos) {
            _position = pos;
        }

        public virtual SmartyTokens GetNextToken() {
            while (_position < _text.Length && IsWhitespace(_text[_position])) {
                _position++;
            }

            _token = Span.Invalid;

            if (_position >= _text.Length) {
                return SmartyTokens.End;
            } else if (IsComment(_text, _position)) {
                return ProcessComment();
            } else if (IsOpenSeparator(_text, _position)) {
                return ProcessOpenSeparator();
            } else if (IsCloseSeparator(_text, _position)) {
                return ProcessCloseSeparator();
            } else if (IsString(_text[_position])) {
                return ProcessString(_text[_position]);
            } else if (_text[_position] == '$') {
                return ProcessText(_position + 1, IsAlphaNumeric, SmartyTokens.Variable);
            } else if (_text[_position] == '0') {
                return ProcessNumber();
            } else if (IsDigit(_text[_position])) {
                return ProcessText(_position, IsDigit, SmartyTokens.Number);
            } else if (IsAlphaNumeric(_text[_position])) {
                return ProcessText(_position, IsAlphaNumeric, SmartyTokens.Identifier);
            } else {
                return ProcessDelimiter();
            }
        }

        public virtual Span GetTokenPosition() {
            return _token;
        }

        public string GetTokenText() {
            // Returns empty while _token is Invalid, i.e. after Start, at End, or during a failed
            // merge in a subclass.
            return _token.IsValid ? _text.Substring(_token.Start, _token.Length) : String.Empty;
        }
    }
}
