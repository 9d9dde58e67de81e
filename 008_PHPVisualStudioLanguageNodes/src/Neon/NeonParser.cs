/*
 * Turns NEON text into a tree of NeonLiteral, NeonArray and NeonEntity values in one
 * recursive-descent pass, with a single cursor `_pos` over the text. Parse skips leading blank and
 * comment lines, takes the column of the first content as the root block's indent, and fails if
 * anything is left afterwards. The block methods group lines by column, comparing CurrentIndent
 * with the block's indent through NextItemAt, while the inline methods read values within one line
 * or inside brackets. Several steps try TryParseKey and then rewind `_pos` when it fails, so this
 * lookahead relies on helpers that only move the cursor and change no other state.
 */
using System;
using System.Globalization;
using System.Text;
using Renvilia.Neon.Model;

namespace Renvilia.Neon.Parser
{
    /// <summary>
    /// Parses NEON (the configuration format of phpstan.neon): block mappings and sequences by indentation,
    /// inline arrays <c>[..]</c>, <c>{..}</c>, <c>(..)</c>, entities <c>Name(..)</c>, quoted and unquoted strings,
    /// numbers, booleans, <c>null</c> and <c>#</c> comments.
    /// </summary>
    public sealed class NeonParser
    {
        /// <summary>
        /// The text never changes; `_pos` is the only mutable state, and every method reads and
        /// advances it, so the order of calls decides what each one sees.
        /// </summary>
        readonly string _text;
        int _pos;

        /// <summary>
        /// Private: only Parse and ParseMultiline create parsers, the latter over its own dedented
        /// text.
        /// </summary>
        NeonParser(string text)
        {
            _text = text;
        }

        /// <summary>
        /// Parses a whole document. An empty document is the <c>null</c> literal.
        /// </summary>
        /// <exception cref="NeonParseException">The text is not well-formed.</exception>
        public static INeonValue Parse(ReadOnlySpan<char> text)
        {
            // The parser keeps a string because it uses Substring, IndexOf and CompareOrdinal on
            // it.
            var parser = new NeonParser(text.ToString());

            if (!parser.SkipToContent())
            {
                // A document holding only spaces, blank lines or comments, such as "# note\n\n",
                // gives the null literal.
                return new NeonLiteral(null);
            }

            // The root indent is the column of the first content, e.g. 2 for "  a: 1"; a later
            // line at column 0 ends that block and then fails the Eof check below.
            var value = parser.ParseBlock(parser.CurrentIndent());

            if (!parser.Eof)
            {
                throw parser.Error("Unexpected '" + parser.Cur + "'");
            }

            return value;
        }

        #region Characters

        bool Eof => _pos >= _text.Length;

        /// <summary>
        /// Past the end, Cur and Peek give '\0', so EndsKey and IsSequenceDash treat the end of the
        /// text like a separator.
        /// </summary>
        char Cur => _pos < _text.Length ? _text[_pos] : '\0';

        char Peek(int offset) => _pos + offset < _text.Length ? _text[_pos + offset] : '\0';

        static bool IsSpace(char c) => c == ' ' || c == '\t';

        static bool IsNewLine(char c) => c == '\r' || c == '\n';

        /// <summary>Whether a ':' followed by <paramref name="c"/> separates a key from its value.</summary>
        static bool EndsKey(char c) => c == '\0' || IsSpace(c) || IsNewLine(c) || c == ',' || c == ']' || c == '}' || c == ')';

        NeonParseException Error(string message)
        {
            // The line is 1 plus the count of '\n' before the cursor: with "a\nb" and the cursor
            // on 'b' it is 2.
            int line = 1;
            for (int i = 0; i < _pos && i < _text.Length; i++)
            {
                if (_text[i] == '\n') line++;
            }

            return new NeonParseException(message, line);
        }

        void SkipSpaces()
        {
            while (IsSpace(Cur)) _pos++;
        }

        void SkipComment()
        {
            // A comment starts only where '#' is the current character; ReadLiteral stops before
            // spaces followed by '#', so "a # c" ends the value at "a".
            if (Cur == '#')
            {
                while (!Eof && !IsNewLine(Cur)) _pos++;
            }
        }

        /// <summary>
        /// Skips spaces and a comment; whether the line ends there.
        /// </summary>
        bool AtLineEnd()
        {
            SkipSpaces();
            SkipComment();
            // The new line itself is not consumed; on false the cursor is on the first character
            // that is neither space nor comment.
            return Eof || IsNewLine(Cur);
        }

        /// <summary>
        /// Moves to the first character of the next line with content; <c>false</c> at the end of the text.
        /// </summary>
        bool SkipToContent()
        {
            while (true)
            {
                SkipSpaces();
                SkipComment();

                if (Eof) return false;
                // Leading spaces have been skipped, so the cursor lands on the content, and
                // CurrentIndent then gives that line's indentation.
                if (!IsNewLine(Cur)) return true;

                _pos++;
            }
        }

        /// <summary>
        /// Column of the current position.
        /// </summary>
        int CurrentIndent()
        {
            int start = _pos;
            while (start > 0 && _text[start - 1] != '\n') start--;
            // Counted in characters since the last '\n', so a tab counts as one column like a
            // space.
            return _pos - start;
        }

        /// <summary>
        /// The rest of the line must be empty; moves to the next line with content.
        /// </summary>
        void EndLine()
        {
            if (!AtLineEnd())
            {
                throw Error("Unexpected '" + Cur + "'");
            }

            // The result is ignored: at the end of text the cursor stays at the end, which
            // NextItemAt then sees as Eof.
            SkipToContent();
        }

        /// <summary>
        /// A '-' starts a sequence item only when a space, a line break or the end follows, so "-5"
        /// stays a number literal.
        /// </summary>
        bool IsSequenceDash() => Cur == '-' && (Peek(1) == '\0' || IsSpace(Peek(1)) || IsNewLine(Peek(1)));

        #endregion

        #region Blocks

        /// <summary>
        /// Parses the block starting at the current position, at column <paramref name="indent"/>.
        /// Stops at the first line with content that does not belong to the block.
        /// </summary>
        INeonValue ParseBlock(int indent)
        {
            // The dash is checked first, because "- a: 1" would otherwise be tried as a key.
            if (IsSequenceDash())
            {
                return ParseSequence(indent);
            }

            var start = _pos;
            if (TryParseKey(out _))
            {
                // TryParseKey is only a lookahead here: the cursor goes back so ParseMapping reads
                // the same key again.
                _pos = start;
                return ParseMapping(indent);
            }

            _pos = start;
            // Neither a dash nor a key: the block is a single value, which must fill the rest of
            // its line.
            var value = ParseInlineValue();
            EndLine();
            return value;
        }

        INeonValue ParseMapping(int indent)
        {
            var map = new NeonArray();

            while (true)
            {
                if (!TryParseKey(out var key))
                {
                    throw Error("Unexpected '" + Cur + "', a key expected");
                }

                // TryParseKey leaves the cursor on the separator.
                _pos++; // ':' or '='
                map.Add(key, ParseValueAfterKey(indent));

                if (!NextItemAt(indent)) break;

                // A dash at the mapping's own column cannot continue the mapping.
                if (IsSequenceDash())
                {
                    throw Error("Unexpected '-' in a mapping");
                }
            }

            return map;
        }

        INeonValue ParseSequence(int indent)
        {
            var list = new NeonArray();

            while (true)
            {
                _pos++; // '-'
                SkipSpaces();

                INeonValue value;
                var start = _pos;
                if (!AtLineEnd() && TryParseKey(out _))
                {
                    // - key: value
                    //   key2: value2
                    _pos = start;
                    // The inner mapping's indent is the column of its first key, not of the dash,
                    // so in "- a: 1\n  b: 2" key b at column 2 joins the same mapping.
                    value = ParseMapping(CurrentIndent());
                }
                else
                {
                    _pos = start;
                    // A nested block after a lone dash must be indented deeper than the dash's
                    // column.
                    value = ParseValueAfterKey(indent);
                }

                // The null key makes NeonArray number the items 0, 1, 2, ....
                list.Add(null, value);

                if (!NextItemAt(indent)) break;

                // Each further line at the sequence's column must start another item.
                if (!IsSequenceDash())
                {
                    throw Error("Unexpected '" + Cur + "', '-' expected");
                }
            }

            return list;
        }

        /// <summary>
        /// Whether the current line continues the block at column <paramref name="indent"/>.
        /// </summary>
        bool NextItemAt(int indent)
        {
            if (Eof) return false;

            var current = CurrentIndent();
            // A shallower line ends this block and is left for an enclosing block or for Parse.
            if (current < indent) return false;
            // A deeper line here is not a continuation, since nested blocks only start after
            // "key:" or "-" that end their line.
            if (current > indent) throw Error("Bad indentation");

            return true;
        }

        /// <summary>
        /// The value after "key:" or "-": on the same line, or a nested block on the following lines.
        /// </summary>
        INeonValue ParseValueAfterKey(int indent)
        {
            if (AtLineEnd())
            {
                // The value continues on the next content lines only when they are indented
                // deeper; otherwise the value is null and the cursor stays there for the caller,
                // so "a:\nb: 1" gives a = null.
                if (SkipToContent())
                {
                    var nested = CurrentIndent();
                    if (nested > indent)
                    {
                        return ParseBlock(nested);
                    }
                }

                return new NeonLiteral(null);
            }

            var value = ParseInlineValue();
            EndLine();
            return value;
        }

        /// <summary>
        /// Parses a key followed by ':' or '='; on success the position is at the separator.
        /// </summary>
        bool TryParseKey(out INeonValue key)
        {
            key = null;

            object value;
            if (Cur == '"' || Cur == '\'')
            {
                // A quoted key stays a string; ParseQuoted throws when the quote is not closed on
                // its line.
                value = ParseQuoted();
            }
            else
            {
                var text = ReadLiteral();
                if (text.Length == 0) return false;

                // Integer keys become int so that NeonArray numbers the following keyless items
                // after them: "[5: a, b]" gives b the key 6; other keys such as "1.5" or "true"
                // stay strings.
                value = int.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var index) ? (object)index : text;
            }

            SkipSpaces();
            if ((Cur == ':' && EndsKey(Peek(1))) || Cur == '=')
            {
                key = new NeonLiteral(value);
                return true;
            }

            return false;
        }

        #endregion

        #region Inline values

        INeonValue ParseInlineValue()
        {
            SkipSpaces();

            INeonValue value;
            switch (Cur)
            {
                case '[': value = ParseInlineArray(']'); break;
                case '{': value = ParseInlineArray('}'); break;
                case '(': value = ParseInlineArray(')'); break;
                case '"':
                case '\'':
                    value = new NeonLiteral(ParseQuoted());
                    break;
                default:
                    var text = ReadLiteral();
                    if (text.Length == 0)
                    {
                        // An empty literal means the position holds a character such as ']' or '='
                        // that cannot start a value.
                        throw Error(Eof ? "Unexpected end of file" : "Unexpected '" + Cur + "'");
                    }

                    value = new NeonLiteral(ConvertLiteral(text));
                    break;
            }

            // The '(' must follow the value directly, as in "Foo(1, 2)"; ReadLiteral stops before
            // it, and any value, brackets included, can take arguments this way.
            if (Cur == '(')
            {
                // entity: Name(arguments)
                value = new NeonEntity(value, ParseInlineArray(')'));
            }

            return value;
        }

        /// <summary>
        /// Skips spaces, new lines and comments inside brackets.
        /// </summary>
        void SkipInlineSpace()
        {
            while (true)
            {
                SkipSpaces();
                SkipComment();
                if (!IsNewLine(Cur)) return;
                // Line breaks inside brackets are skipped, so inline arrays may span lines and
                // their indentation does not matter.
                _pos++;
            }
        }

        NeonArray ParseInlineArray(char close)
        {
            _pos++; // opening bracket
            var array = new NeonArray();

            while (true)
            {
                SkipInlineSpace();

                if (Cur == close)
                {
                    _pos++;
                    return array;
                }

                if (Eof)
                {
                    throw Error("Missing '" + close + "'");
                }

                // Stays null unless a key is found, which gives the item the next automatic index.
                INeonValue key = null;
                INeonValue value;
                var start = _pos;
                if (TryParseKey(out key))
                {
                    _pos++; // ':' or '='
                    SkipSpaces();
                    // A key with nothing after it is null: "{a:, b: 1}" gives a = null.
                    value = (Cur == ',' || Cur == close || AtLineEnd()) ? new NeonLiteral(null) : ParseInlineValue();
                }
                else
                {
                    // A failed TryParseKey may have consumed a literal or quoted string, so the
                    // cursor goes back before reading the value.
                    _pos = start;
                    value = ParseInlineValue();
                }

                array.Add(key, value);

                SkipSpaces();
                // The comma is optional when an item ends its line; the next loop pass then skips
                // the line break.
                if (Cur == ',')
                {
                    _pos++;
                }
                else if (Cur != close && !AtLineEnd())
                {
                    throw Error("Unexpected '" + Cur + "', ',' or '" + close + "' expected");
                }
            }
        }

        /// <summary>
        /// Reads an unquoted literal; empty if there is none at the position.
        /// </summary>
        string ReadLiteral()
        {
            var start = _pos;
            var c = Cur;

            // These characters cannot start an unquoted literal; brackets, quotes and separators
            // are handled by the callers.
            if (Eof || IsSpace(c) || IsNewLine(c) || "#\"',=[]{}()!`".IndexOf(c) >= 0)
            {
                return string.Empty;
            }

            // A lone "-" or ":" followed by a separator is a sequence dash or a key separator, not
            // a literal.
            if ((c == '-' || c == ':') && EndsKey(Peek(1)))
            {
                return string.Empty;
            }

            _pos++;

            while (!Eof)
            {
                c = Cur;

                if (c == ':')
                {
                    // A colon stays in the literal unless a separator follows it, so "a:b" is one
                    // literal.
                    if (EndsKey(Peek(1))) break;
                    _pos++;
                }
                else if (IsSpace(c))
                {
                    // inner spaces belong to the literal unless a comment, a separator or the line end follows
                    var next = _pos;
                    while (next < _text.Length && IsSpace(_text[next])) next++;

                    // Inner spaces are kept only when ordinary text follows: "a b: 1" reads the
                    // key "a b", while in "a # c" the cursor stops on the first space, so trailing
                    // spaces never enter the literal.
                    if (next >= _text.Length || IsNewLine(_text[next]) || "#,:=]})(".IndexOf(_text[next]) >= 0) break;

                    _pos = next;
                }
                else if (IsNewLine(c) || ",=]})(".IndexOf(c) >= 0)
                {
                    break;
                }
                else
                {
                    _pos++;
                }
            }

            // The literal ends where the cursor stopped; the stopping character is not consumed.
            return _text.Substring(start, _pos - start);
        }

        static object ConvertLiteral(string text)
        {
            switch (text)
            {
                // Only these exact spellings become booleans or null: "tRue" stays a string.
                case "true": case "True": case "TRUE":
                case "yes": case "Yes": case "YES":
                case "on": case "On": case "ON":
                    return true;
                case "false": case "False": case "FALSE":
                case "no": case "No": case "NO":
                case "off": case "Off": case "OFF":
                    return false;
                case "null": case "Null": case "NULL":
                    return null;
            }

            // Underscores are dropped only for the numeric tests: "1_000" gives 1000, while a
            // non-number is returned as written, underscores and all.
            var digits = text.Replace("_", "");
            var negative = digits.StartsWith("-", StringComparison.Ordinal);
            var unsigned = digits.TrimStart('-', '+');

            // Prefixes 0x, 0o and 0b, with the letter in either case: "0x1F" gives 31 and "-0b101"
            // gives -5; "007" has no prefix letter and falls through to decimal 7.
            if (unsigned.Length > 2 && unsigned[0] == '0' && TryParseRadix(unsigned.Substring(2), char.ToLowerInvariant(unsigned[1]), out var radixValue))
            {
                return Narrow(negative ? -radixValue : radixValue);
            }

            // IsDigits rejects anything but decimal digits, so only plain integers reach
            // long.TryParse; "+5" gives 5, and a value too large for long falls through to double.
            if (unsigned.Length != 0 && IsDigits(unsigned) && long.TryParse(digits, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var l))
            {
                return Narrow(l);
            }

            // Requiring a digit or '.' first keeps words like "Infinity" as strings; "1e3" gives
            // 1000.0 and "-.5" gives -0.5, while "1.5.2" fails and stays a string.
            if (unsigned.Length != 0 && (char.IsDigit(unsigned[0]) || unsigned[0] == '.') &&
                double.TryParse(digits, NumberStyles.Float, CultureInfo.InvariantCulture, out var d))
            {
                return d;
            }

            return text;
        }

        /// <summary>
        /// Values within int range are boxed as int, others as long: 5 is an int, 3000000000 a
        /// long.
        /// </summary>
        static object Narrow(long value) => value >= int.MinValue && value <= int.MaxValue ? (object)(int)value : value;

        static bool IsDigits(string text)
        {
            foreach (var c in text)
            {
                if (c < '0' || c > '9') return false;
            }

            return true;
        }

        static bool TryParseRadix(string digits, char prefix, out long value)
        {
            value = 0;
            // The caller has lowercased the prefix letter.
            int radix = prefix == 'x' ? 16 : prefix == 'o' ? 8 : prefix == 'b' ? 2 : 0;
            if (radix == 0 || digits.Length == 0) return false;

            foreach (var c in digits)
            {
                // Any character that is not a hex digit maps to 99, which is not below any radix,
                // so the digits are rejected.
                var digit = c >= '0' && c <= '9' ? c - '0' : c >= 'a' && c <= 'f' ? c - 'a' + 10 : c >= 'A' && c <= 'F' ? c - 'A' + 10 : 99;
                if (digit >= radix) return false;
                // checked makes a value beyond the long range throw OverflowException.
                value = checked(value * radix + digit);
            }

            return true;
        }

        /// <summary>
        /// Reads a quoted string: '...' (<c>''</c> is a quote), "..." (backslash escapes),
        /// or a multi-line ''' / """ string whose common indentation is removed.
        /// </summary>
        string ParseQuoted()
        {
            var quote = Cur;

            if (Peek(1) == quote && Peek(2) == quote)
            {
                return ParseMultiline(quote);
            }

            _pos++;
            var sb = new StringBuilder();

            while (true)
            {
                // Single-line strings must close on their own line.
                if (Eof || IsNewLine(Cur))
                {
                    throw Error("Missing closing " + quote);
                }

                var c = Cur;
                if (c == quote)
                {
                    // In single quotes a doubled quote is one quote: 'it''s' gives it's.
                    if (quote == '\'' && Peek(1) == '\'')
                    {
                        sb.Append('\'');
                        _pos += 2;
                        continue;
                    }

                    _pos++;
                    return sb.ToString();
                }

                // Backslash escapes apply only in double quotes; in single quotes a backslash is
                // an ordinary character.
                if (c == '\\' && quote == '"')
                {
                    _pos++;
                    AppendEscape(sb);
                    continue;
                }

                sb.Append(c);
                _pos++;
            }
        }

        void AppendEscape(StringBuilder sb)
        {
            var c = Cur;
            _pos++;

            switch (c)
            {
                case 't': sb.Append('\t'); break;
                case 'n': sb.Append('\n'); break;
                case 'r': sb.Append('\r'); break;
                case 'f': sb.Append('\f'); break;
                case 'b': sb.Append('\b'); break;
                case '"': sb.Append('"'); break;
                case '\\': sb.Append('\\'); break;
                case '/': sb.Append('/'); break;
                case '_': sb.Append('\u00A0'); break;
                case 'u':
                case 'x':
                    var length = c == 'u' ? 4 : 2;
                    if (_pos + length <= _text.Length && int.TryParse(_text.Substring(_pos, length), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var code))
                    {
                        sb.Append((char)code);
                        _pos += length;
                        break;
                    }

                    throw Error("Invalid escape sequence \\" + c);
                default:
                    throw Error("Invalid escape sequence \\" + c);
            }
        }

        string ParseMultiline(char quote)
        {
            var delimiter = new string(quote, 3);
            _pos += 3;

            // Only spaces or a comment may follow the opening delimiter on its line.
            if (!AtLineEnd())
            {
                throw Error("A new line expected after " + delimiter);
            }

            // Exactly one line break, CRLF or LF, is consumed, so the content starts on the next
            // line.
            if (Cur == '\r') _pos++;
            if (Cur == '\n') _pos++;

            var contentStart = _pos;
            var end = contentStart;

            // the closing delimiter is the first line holding only spaces and the delimiter
            while (true)
            {
                if (end >= _text.Length)
                {
                    throw Error("Missing closing " + delimiter);
                }

                // Scans line by line; when the closing line is found, end still holds its start,
                // so the content includes the new line of the last content line.
                var lineStart = end;
                var p = lineStart;
                while (p < _text.Length && IsSpace(_text[p])) p++;

                if (string.CompareOrdinal(_text, p, delimiter, 0, 3) == 0)
                {
                    // The cursor moves past the closing delimiter, and the caller's EndLine checks
                    // the rest of that line.
                    _pos = p + 3;
                    break;
                }

                var nl = _text.IndexOf('\n', lineStart);
                end = nl < 0 ? _text.Length : nl + 1;
            }

            var sb = new StringBuilder();
            // CRLF becomes LF before splitting; with no content lines the text is empty, the split
            // gives one empty item, and the result is "".
            var lines = _text.Substring(contentStart, end - contentStart).Replace("\r\n", "\n").Split('\n');

            // the common indentation of the lines with content is removed
            var indent = int.MaxValue;
            // indent is the smallest count of leading spaces or tabs among lines with content;
            // lines of spaces only are ignored, and if every line is blank it stays int.MaxValue,
            // so all their spaces are removed.
            for (int i = 0; i < lines.Length - 1; i++) // the last item is the empty rest after the final new line
            {
                var spaces = 0;
                while (spaces < lines[i].Length && IsSpace(lines[i][spaces])) spaces++;
                if (spaces < lines[i].Length) indent = Math.Min(indent, spaces);
            }

            for (int i = 0; i < lines.Length - 1; i++)
            {
                var line = lines[i];
                var skip = 0;
                while (skip < indent && skip < line.Length && IsSpace(line[skip])) skip++;

                // Lines are joined with '\n' and no new line is added after the last one.
                if (i != 0) sb.Append('\n');
                sb.Append(line, skip, line.Length - skip);
            }

            if (quote == '\'')
            {
                return sb.ToString();
            }

            // """ strings take backslash escapes
            var text = sb.ToString();
            var result = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                // A backslash that ends the text has nothing to escape and is kept as it is.
                if (text[i] == '\\' && i + 1 < text.Length)
                {
                    // A temporary parser over the dedented text lets AppendEscape read from the
                    // character after the backslash; its cursor afterwards tells how many
                    // characters the escape used.
                    var inner = new NeonParser(text) { _pos = i + 1 };
                    inner.AppendEscape(result);
                    i = inner._pos - 1;
                }
                else
                {
                    result.Append(text[i]);
                }
            }

            return result.ToString();
        }

        #endregion
    }
}
