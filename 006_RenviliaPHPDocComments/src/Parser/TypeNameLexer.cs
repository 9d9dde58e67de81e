/*
 * Turns a PHPDoc type name into tokens, one per call to MoveNext. Each call looks at the character
 * at the current position, picks a token kind, moves the position past the token and stores the
 * kind and span in CurrentToken and CurrentTokenSpan. Callers then get the token's text by passing
 * that span to GetTokenValue. A line break also takes in the next line's indentation and its
 * leading asterisk, so a type written over several doc comment lines reads as one. Once the text
 * is used up, each call reports EOF.
 */
using Renvilia.PHP.Text;
using System;

namespace Renvilia.PHP.DocComments.Parser
{
    /// <summary>
    /// Splits a PHPDoc type name into <see cref="TypeNameToken"/>s. Spans are relative to the source text.
    /// </summary>
    internal ref struct TypeNameLexer
    {
        /// <summary>
        /// The text being split; every span the lexer produces is an index range into it.
        /// </summary>
        readonly ReadOnlySpan<char> _source;
        /// <summary>
        /// Index of the first character not yet read; only MoveNext moves it.
        /// </summary>
        int _position;

        public TypeNameLexer(ReadOnlySpan<char> source)
        {
            _source = source;
            _position = 0;
            // Before the first MoveNext, the current token is EOF with an invalid span.
            CurrentToken = TypeNameToken.EOF;
            CurrentTokenSpan = Span.Invalid;
        }

        /// <summary>Token read by the last <see cref="MoveNext"/>.</summary>
        public TypeNameToken CurrentToken { get; private set; }

        /// <summary>Span of <see cref="CurrentToken"/>.</summary>
        public Span CurrentTokenSpan { get; private set; }

        /// <summary>Text of the given span of the source.</summary>
        public ReadOnlySpan<char> GetTokenValue(Span span) => _source.Slice(span.Start, span.Length);

        /// <summary>
        /// Reads the next token; <c>false</c> at the end of the text.
        /// </summary>
        public bool MoveNext()
        {
            var start = _position;
            if (start >= _source.Length)
            {
                CurrentToken = TypeNameToken.EOF;
                // At the end, each further call returns false and reports EOF as a zero-length
                // span at the text length, e.g. start 5 for a five-character source.
                CurrentTokenSpan = new Span(_source.Length, 0);
                return false;
            }

            var c = _source[start];
            var end = start + 1;
            TypeNameToken token;

            switch (c)
            {
                case ' ':
                case '\t':
                    // A run of spaces and tabs becomes a single Whitespace token.
                    end = Skip(start, ' ', '\t');
                    token = TypeNameToken.Whitespace;
                    break;

                case '\r':
                case '\n':
                    // the line break, the indentation and the leading '*' of the next comment line
                    end = Skip(start, '\r', '\n');
                    end = Skip(end, ' ', '\t');
                    if (end < _source.Length && _source[end] == '*' && !(end + 1 < _source.Length && _source[end + 1] == '/'))
                    {
                        end = Skip(end + 1, ' ', '\t');
                    }
                    token = TypeNameToken.DocCommentNewLine;
                    break;

                case '/' when Peek(start + 1) == '/':
                    // A line comment stops before the line break, so the break still makes its own
                    // DocCommentNewLine token.
                    end = start + 2;
                    while (end < _source.Length && _source[end] != '\n' && _source[end] != '\r') end++;
                    token = TypeNameToken.Comment;
                    break;

                case '/' when Peek(start + 1) == '*':
                    var close = _source.Slice(start + 2).IndexOf("*/".AsSpan());
                    end = close < 0 ? _source.Length : start + 2 + close + 2;
                    token = TypeNameToken.Comment;
                    break;

                case '\'':
                case '"':
                    // A backslash skips the character after it, so an escaped quote does not end
                    // the string; Math.Min keeps the end inside the text when the closing quote is
                    // missing.
                    while (end < _source.Length && _source[end] != c)
                    {
                        if (_source[end] == '\\') end++;
                        end++;
                    }
                    end = Math.Min(end + 1, _source.Length);
                    token = TypeNameToken.StringLiteral;
                    break;

                case '|': token = TypeNameToken.PIPE; break;
                case '&': token = TypeNameToken.AMP; break;
                case '?': token = TypeNameToken.QUESTION; break;
                case '!': token = TypeNameToken.EXCLAMATION; break;
                case '=': token = TypeNameToken.EQ; break;
                case '*': token = TypeNameToken.ASTERISK; break;
                case '<': token = TypeNameToken.LT; break;
                case '>': token = TypeNameToken.GT; break;
                case '{': token = TypeNameToken.LBRACE; break;
                case '}': token = TypeNameToken.RBRACE; break;
                case '[': token = TypeNameToken.LBRACKET; break;
                case ']': token = TypeNameToken.RBRACKET; break;
                case '(': token = TypeNameToken.LPAREN; break;
                case ')': token = TypeNameToken.RPAREN; break;
                case ',': token = TypeNameToken.COMMA; break;
                case '$': token = TypeNameToken.DOLLAR; break;

                case ':':
                    // Peek gives '\0' past the end, so a ':' at the very end is a COLON.
                    if (Peek(end) == ':')
                    {
                        end++;
                        token = TypeNameToken.DoubleColon;
                    }
                    else
                    {
                        token = TypeNameToken.COLON;
                    }
                    break;

                // Exactly three dots make an ELLIPSIS; a '.' before a digit is read as a number
                // below, and any other '.' is Unknown.
                case '.' when Peek(start + 1) == '.' && Peek(start + 2) == '.':
                    end = start + 3;
                    token = TypeNameToken.ELLIPSIS;
                    break;

                default:
                    // "-1" and ".5" are read as numbers, but a '-' or '.' that is not followed by
                    // a digit is not.
                    if (char.IsDigit(c) || ((c == '-' || c == '.') && char.IsDigit(Peek(start + 1))))
                    {
                        end = ReadNumber(start);
                        token = TypeNameToken.NumberLiteral;
                    }
                    else if (IsIdentifierChar(c) && !char.IsDigit(c))
                    {
                        // A digit cannot start an identifier, because digits go to the number
                        // branch; a dash is kept only before a letter, so "class-string" is one
                        // token while "a-1" stops before the dash.
                        while (end < _source.Length &&
                            (IsIdentifierChar(_source[end]) || (_source[end] == '-' && char.IsLetter(Peek(end + 1)))))
                        {
                            end++;
                        }
                        token = TypeNameToken.Identifier;
                    }
                    else
                    {
                        // A single character that starts no other token, e.g. a lone '-' or a '/'
                        // that starts no comment.
                        token = TypeNameToken.Unknown;
                    }
                    break;
            }

            // Every token is at least one character long, because end starts at start + 1 and no
            // branch lowers it, so repeated calls always reach EOF.
            _position = end;
            CurrentToken = token;
            CurrentTokenSpan = Span.FromBounds(start, end);
            return true;
        }

        /// <summary>
        /// Returns '\0' past the end, so look-ahead needs no bounds check.
        /// </summary>
        char Peek(int index) => index < _source.Length ? _source[index] : '\0';

        /// <summary>
        /// Returns the first index from index on that holds neither a nor b; returns index itself
        /// when no character matches.
        /// </summary>
        int Skip(int index, char a, char b)
        {
            while (index < _source.Length && (_source[index] == a || _source[index] == b)) index++;
            return index;
        }

        int ReadNumber(int index)
        {
            // The minus sign belongs to the number.
            if (_source[index] == '-') index++;

            // Hexadecimal, e.g. "0x1F" or "0xFF_FF"; underscores may separate digits.
            if (Peek(index) == '0' && (Peek(index + 1) == 'x' || Peek(index + 1) == 'X'))
            {
                index += 2;
                while (index < _source.Length && (Uri.IsHexDigit(_source[index]) || _source[index] == '_')) index++;
                return index;
            }

            while (index < _source.Length && (char.IsDigit(_source[index]) || _source[index] == '_')) index++;

            // A fraction is read only when a digit follows the dot, so "1." ends before the dot.
            if (Peek(index) == '.' && char.IsDigit(Peek(index + 1)))
            {
                index++;
                while (index < _source.Length && char.IsDigit(_source[index])) index++;
            }

            // An exponent is read only when digits follow the 'e', with an optional sign: "2E-3"
            // is read whole, while "1e" stops before the 'e'.
            if ((Peek(index) == 'e' || Peek(index) == 'E') &&
                (char.IsDigit(Peek(index + 1)) || ((Peek(index + 1) == '-' || Peek(index + 1) == '+') && char.IsDigit(Peek(index + 2)))))
            {
                // Skips the 'e' and either the sign or the first digit; the loop reads the
                // remaining digits.
                index += 2;
                while (index < _source.Length && char.IsDigit(_source[index])) index++;
            }

            return index;
        }

        /// <summary>
        /// A backslash counts, so a qualified name such as \Foo\Bar is one token, and so does every
        /// character from 0x80 up.
        /// </summary>
        static bool IsIdentifierChar(char c) => char.IsLetterOrDigit(c) || c == '_' || c == '\\' || c >= 0x80;
    }
}
