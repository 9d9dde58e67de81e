/*
 * Splits a PHP string literal holding a PCRE pattern into classification tokens, each a kind plus
 * a start and length measured in the literal's own text. Tokenize first uses ParseLiteral to find
 * the content between the quotes or heredoc label. It then strips the pattern delimiters and
 * trailing modifier letters and walks the pattern one source character at a time through
 * ConsumeChar, which folds a PHP escape sequence into the single character it denotes, so regex
 * escapes are recognized whatever the quoting. The small Try/Consume helpers take the index of the
 * current character by ref, advance it to the last character of the construct they accept, and
 * leave it unchanged on failure. Tokenize keeps state across characters: whether the previous
 * character was a regex backslash, how deep inside character sets it is, and how many groups are
 * open.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PHP.VisualStudio.Language.Classify
{
    // https://www.php.net/manual/en/reference.pcre.pattern.syntax.php escapes
    internal struct PcreToken
    {
        /// <summary>
        /// Categories used for coloring; an ordinary pattern character matched by no case in
        /// Tokenize yields no token at all.
        /// </summary>
        public enum KindEnum
        {
            None,
            Alternation,
            Anchor,
            Comment,
            Grouping,
            GroupingOpen,
            GroupingClose,
            CharacterClass,
            OtherEscape,
            Quantifier,
            SelfEscapedCharacter,
            Text,
        }

        /// <summary>
        /// Start and Length are offsets into the whole string passed to Tokenize, quotes and
        /// delimiters included, not into the bare pattern.
        /// </summary>
        public PcreToken(KindEnum kind, int start, int length)
        {
            this.Kind = kind;
            this.Start = start;
            this.Length = length;
        }

        public KindEnum Kind { get; }
        public int Start { get; }
        public int Length { get; }


        #region ConsumeCharacter


        /// <summary>
        /// Decodes escaped sequences if the quote is <c>"</c>.
        /// With quote <c>'</c> it returns the character on the index.
        /// </summary>
        internal static char ConsumeChar(string literal, ref int index, char quote)
        {
            if (index < 0 || index >= literal.Length)
                throw new ArgumentOutOfRangeException(nameof(index));

            // On return, index points at the last source character of what was consumed, so a
            // caller steps past it with index + 1; for a plain character it is unchanged.
            char c = literal[index];

            if (c == '\\' && (index + 1) < literal.Length)
            {
                // In double-quoted PHP text the backslash is folded with the sequence after it,
                // e.g. two source backslashes become one returned backslash and index moves one
                // step.
                if (quote == '\"')
                {
                    c = literal[++index];

                    // Each decoder leaves index on the last source character of its sequence.
                    if (c == 'x')
                        c = DecodeHexCharacter(literal, ref index);
                    else if (c == 'u')
                        c = DecodeUnicodeCharacter(literal, ref index);
                    else if (c >= '0' && c <= '7')
                        c = DecodeOctCharacter(literal, ref index);
                    else if (!TryDecodeEscapedCharacter(c, out c))
                    {
                        // A backslash before a character PHP does not decode, such as \d, is
                        // returned itself and index steps back onto it, so the letter is read on
                        // the next call and the regex still sees backslash plus letter.
                        index--;
                        c = '\\';
                    }
                }
                else if (quote == '\'')
                {
                    // Single-quoted PHP text only collapses \' and \\; any other backslash is
                    // returned alone with index unchanged.
                    char next = literal[index + 1];
                    if (next == '\'' || next == '\\')
                    {
                        index++;
                        return next;
                    }
                }
            }

            // With quote '\0', as for raw input or a nowdoc, nothing is decoded and the character
            // is returned as is.
            return c;
        }

        #endregion


        #region Consume Literal

        /// <summary>
        /// Parses a literal <paramref name="literal"/> (as defined by http://php.net/manual/en/language.types.string.php) and
        /// decodes/encodes it correctly with respect to escaped sequences.
        /// </summary>
        /// <param name="literal">A literal to be parsed.</param>
        /// <param name="quote"></param>
        /// <param name="heredocLabel"></param>
        /// <param name="start"></param>
        /// <param name="end"></param>
        /// <exception cref="InvalidOperationException">The literal is not in an expected format.</exception>
        public static void ParseLiteral(string literal, out char quote, out string? heredocLabel, out int start, out int end)
        {
            if (literal == null)
                throw new ArgumentNullException(nameof(literal));

            // The output range is half-open: start is the first content index and end is one past
            // the last.
            heredocLabel = null;
            start = 0;
            end = literal.Length;

            // An empty literal yields quote '\0' and the empty range 0..0.
            if (literal.Length == 0)
            {
                quote = '\0';
            }
            else if (literal[0] == '\'')
            {
                quote = '\'';
                // Quoted forms drop one character at each end, taking the last character as the
                // closing quote.
                start++;
                end--;
            }
            else if (literal[0] == '\"')
            {
                quote = '"';
                start++;
                end--;
            }
            else if (literal[0] == '<')
            {
                // For a heredoc or nowdoc, everything from the first '<' through the label, quotes
                // included, becomes heredocLabel. For example, <<<'EOT' gives that label and quote
                // '\0', so ConsumeChar decodes nothing; an unquoted or double-quoted label gives
                // quote '"'.
                int startOfLabel = start;
                while (start < end && literal[start] == '<')
                    start++;

                if (start < end && literal[start] == '\'')
                    quote = '\0';
                else
                    quote = '"';

                while (start < end && (literal[start] == '\'' || literal[start] == '"' || char.IsLetter(literal[start])))
                    start++;

                heredocLabel = literal.Substring(startOfLabel, start - startOfLabel);

                // Drops the closing label's letters from the end; the whitespace trims below then
                // remove the line break before it.
                while (end > start && char.IsLetter(literal[end - 1]))
                    end--;
            }
            else
            {
                // Any other first character is not a string literal form this parser recognizes.
                throw new InvalidOperationException("Literal is in an unexpected format.");
            }

            while (start < end && char.IsWhiteSpace(literal[start]))
                start++;

            while (end > start && char.IsWhiteSpace(literal[end - 1]))
                end--;
        }

        #endregion

        /// <summary>
        /// With raw set, the whole string is the pattern with no PHP quoting; otherwise
        /// ParseLiteral unwraps it first. Null or strings of two characters or fewer yield nothing.
        /// </summary>
        public static IEnumerable<PcreToken> Tokenize(string literal, bool raw = false)
        {
            if (literal is not { Length: > 2 }) yield break;

            int i, end;
            char quote;
            if (raw)
            {
                i = 0;
                end = literal.Length;
                quote = '\0';
            }
            else
            {
                ParseLiteral(literal, out quote, out var _, out i, out end);
            }

            // skip whitespaces
            while (i < end && char.IsWhiteSpace(literal[i]))
                i += 1;

            // check there is enough space for start and end characters
            if (i == end) yield break;

            // skip starting character
            _ = ConsumeChar(literal, ref i, quote);

            // ConsumeChar leaves i on the last character of the opening delimiter, so one more
            // step reaches the first pattern character.
            i++;

            // check if the pattern is empty
            while (end > i && char.IsWhiteSpace(literal[end - 1]))
                end--;
            // Strips trailing modifier letters; the decrement below then removes the closing
            // delimiter. E.g. for '/ab+/i' the content range 1..7 becomes 2..5, covering just ab+.
            while (end > i && char.IsLetter(literal[end - 1]))
                end--;
            end--;

            // variables for parsing
            var escaped = false;
            // escapedat remembers where the regex backslash began, so the escape token covers
            // backslash through the last escape character even when the backslash was written as
            // two PHP characters.
            var escapedat = -1;
            // subpattern counts open groups and inset counts open character sets; a ')' closes a
            // group only while subpattern is positive and outside any set.
            var subpattern = 0;
            var inset = 0;

            // go through each character and find tokens
            while (i < end)
            {
                // start is the first source index of this character; after ConsumeChar, i is its
                // last, so i - start + 1 is its source length.
                var start = i;
                var ch = ConsumeChar(literal, ref i, quote);

                if (ch == '\\' && !escaped)
                {
                    escapedat = start;
                    escaped = true;
                }
                // escaped part
                else if (escaped)
                {
                    escaped = false;

                    // Inside a set, \B, \N, \R and \X are treated as plain escaped characters
                    // rather than assertions or sequences.
                    if (inset > 0 && "BNRX".IndexOf(ch) >= 0)
                        yield return new PcreToken(KindEnum.SelfEscapedCharacter, escapedat, i - escapedat + 1);
                    else switch (ch)
                    {
                        // in or ouside set / anchors or other positions
                        case 'A' or 'B' or 'b' or 'z' or 'G' or 'Z' or 'Q' or 'E':
                            // Assertions and the \Q and \E markers share one kind; text between \Q
                            // and \E is still tokenized character by character.
                            yield return new PcreToken(KindEnum.OtherEscape, escapedat, i - escapedat + 1);
                            break;
                        // in or ouside set / character classes
                        case 's' or 'S' or 'a' or 'd' or 'D' or 'f' or 'n'
                          or 'r' or 't' or 'R' or 'e' or 'w' or 'W':
                            yield return new PcreToken(KindEnum.CharacterClass, escapedat, i - escapedat + 1);
                            break;
                        // in or ouside set / character classes - unicode
                        case 'p' or 'P' when TryReadUnicodeProperty(literal, ref i):
                            // Covers both \p{Lu} and single-letter \pL forms; a malformed property
                            // falls through to the later cases.
                            yield return new PcreToken(KindEnum.CharacterClass, escapedat, i - escapedat + 1);
                            break;
                        // in or ouside set / character classes - control character
                        case 'c' when ++i < end:
                            // A control escape such as \cA spans three characters: the backslash,
                            // c and the character after it.
                            yield return new PcreToken(KindEnum.CharacterClass, escapedat, i - escapedat + 1);
                            break;
                        // in or ouside set / character classes - hexadecimal
                        case 'x' when TryRead2Hex(literal, ref i):
                            // E.g. \x4F gives a four-character token; with no hex digit after x
                            // this case fails and the escape ends up as SelfEscapedCharacter.
                            yield return new PcreToken(KindEnum.CharacterClass, escapedat, i - escapedat + 1);
                            break;
                        // ouside set / references / patterns
                        case 'g' or 'k' when TryConsumeBackreference(literal, ref i):
                            // Named or relative back references such as \k<name> or \g{-1} are
                            // reported as Anchor, as is (?P=name) further below.
                            yield return new PcreToken(KindEnum.Anchor, escapedat, i - escapedat + 1);
                            break;
                        // in and ouside set / character classes / plain octals
                        case var _ when IsOctChar(ch) && TryRead2Oct(literal, ref i):
                            // An octal escape or numbered back reference: \012 takes three digits
                            // because it starts with 0, while \12 takes at most two.
                            yield return new PcreToken(KindEnum.CharacterClass, escapedat, i - escapedat + 1);
                            break;
                        // all other escaped characters
                        default:
                            // Everything else, such as \. or \/, is one escaped literal character.
                            yield return new PcreToken(KindEnum.SelfEscapedCharacter, escapedat, i - escapedat + 1);
                            break;
                    }
                }
                else
                {
                    // Unescaped characters; a character matched by no case below, including ']' or
                    // '-' outside a set, produces no token.
                    var length = i - start + 1;

                    switch (ch)
                    {
                        // ouside set / anchors
                        case '^' or '$':
                            yield return new PcreToken(KindEnum.Anchor, start, length);
                            break;
                        // ouside set / any character
                        case '.':
                            yield return new PcreToken(KindEnum.CharacterClass, start, length);
                            break;
                        // ouside set / alternation
                        case '|':
                            yield return new PcreToken(KindEnum.Alternation, start, length);
                            break;
                        // ouside set / quantifiers
                        case '*' or '+' or '?':
                            yield return new PcreToken(KindEnum.Quantifier, i, length);
                            break;
                        // ouside set / quantifiers with custom counter
                        case '{' when TryReadQuantifier(literal, ref i):
                            yield return new PcreToken(KindEnum.Quantifier, start, i - start + 1);
                            break;
                        // enters set or negates a set
                        case '[':
                            inset += 1;
                            // A '^' right after '[' negates the set and is folded into the opening
                            // token, so it is not reported as an anchor.
                            if (literal[i + 1] == '^') i += 1;
                            yield return new PcreToken(KindEnum.CharacterClass, start, i - start + 1);
                            break;
                        // exits set
                        case ']' when inset > 0:
                            inset -= 1;
                            yield return new PcreToken(KindEnum.CharacterClass, start, i - start + 1);
                            break;
                        // in set / character range
                        case '-' when inset > 0:
                            yield return new PcreToken(KindEnum.CharacterClass, start, i - start + 1);
                            break;
                        // a reference or a comment
                        case '(':
                            // Order matters: an inline comment (?#...) is recognized even inside a
                            // set; past that, a set stops all further handling; then (?P=name) is
                            // tried before '(' is treated as a group opening.
                            if (TryConsumeComment(literal, ref i))
                            {
                                yield return new PcreToken(KindEnum.Comment, start, i - start + 1);
                                break;
                            }
                            // in set
                            if (inset != 0) break;
                            if (TryConsumeBackreference(literal, ref i))
                            {
                                yield return new PcreToken(KindEnum.Anchor, start, i - start + 1);
                                break;
                            }
                            // The opening token covers the group's prefix, e.g. '(' alone, '(?:',
                            // '(?<name>' or '(?i', and each opening raises subpattern.
                            ConsumeSubpatternOpening(literal, ref i);
                            yield return new PcreToken(KindEnum.GroupingOpen, start, i - start + 1);
                            subpattern += 1;
                            break;
                        // ouside set / group exit
                        case ')':
                            // An unmatched ')' or one inside a set produces no token, which keeps
                            // subpattern from going negative.
                            if (inset == 0 && subpattern > 0)
                            {
                                yield return new PcreToken(KindEnum.GroupingClose, start, i - start + 1);
                                subpattern -= 1;
                            }
                            break;
                    }
                }

                // Every branch leaves i on the last consumed character, so this single increment
                // moves to the next one.
                i += 1;
            }
        }

        /// <summary>
        /// Index is on '('; on success it moves to the first ')' after the '(?#' prefix.
        /// </summary>
        static bool TryConsumeComment(string literal, ref int index)
        {
            var pattern = literal.AsSpan(index);
            if (pattern.Length >= 4 && pattern.StartsWith("(?#".AsSpan()))
            {
                for (int i = index + 3; i < literal.Length; i++)
                {
                    if (literal[i] != ')') continue;
                    index = i;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Called with index on '(' for the (?P=name) form, or on the escaped letter k or g; on
        /// success index ends on the reference's closing character, otherwise it is unchanged.
        /// </summary>
        static bool TryConsumeBackreference(string literal, ref int index)
        {
            if (literal[index] == '(')
            {
                if (literal.AsSpan(index).StartsWith("(?P=".AsSpan()))
                {
                    var s = index + 4;
                    var e = s;

                    while (s < literal.Length && char.IsLetter(literal[s])) s++;
                    // (?P=name) needs at least one letter followed immediately by ')'; a digit or
                    // any other non-letter in the name makes it fail.
                    if (s < literal.Length && s > e && literal[s] == ')')
                    {
                        index = s;
                        return true;
                    }
                }
            }
            if ((literal[index]) is 'k' or 'g')
            {
                var q = index + 1;
                if (q < literal.Length)
                {
                    // Only \g accepts numeric forms; \k needs a bracketed name.
                    bool numbers = literal[index] == 'g';
                    var c = literal[q++];
                    // A \g followed directly by a digit consumes just that one digit, e.g. \g2.
                    if (char.IsDigit(c) && numbers)
                    {
                        index = q - 1;
                        return true;
                    }
                    // The bracket after k or g chooses its closer: <name>, {name} or 'name'; any
                    // other character means no reference.
                    var closing = c switch
                    {
                        '<' => '>',
                        '{' => '}',
                        '\'' => '\'',
                        _ => (char?)null
                    };
                    if (closing is null) return false;
                    c = closing.Value;

                    var s = q;

                    while (q < literal.Length && literal[q] != c) q++;
                    var name = literal.AsSpan(s, q - s);

                    if (q < literal.Length)
                    {
                        // The bracketed text must pass IsGroupIdentifier: \g{-2} and \k<name>
                        // succeed, while \k{2} fails because \k allows no numbers.
                        if (literal[q] == c && IsGroupIdentifier(name, numbers))
                        {
                            index = q;
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// With allowNumbers set, accepts a minus followed by one or more digits, or digits only.
        /// In every case it also accepts a letter followed by letters or digits. An empty name and
        /// '-' alone are rejected, as is a leading digit when numbers are not allowed.
        /// </summary>
        static bool IsGroupIdentifier(ReadOnlySpan<char> name, bool allowNumbers)
        {
            if (name.Length == 0) return false;

            if (allowNumbers && name[0] == '-')
            {
                if (name.Length == 1) return false;
                for (int i = 1; i < name.Length; i++)
                    if (!char.IsDigit(name[i]))
                        return false;
                return true;
            }
            
            if (allowNumbers && char.IsDigit(name[0]))
            {
                for (int i = 1; i < name.Length; i++)
                    if (!char.IsDigit(name[i]))
                        return false;
                return true;
            }

            for (int i = 0; i < name.Length; i++)
                if (!char.IsLetter(name[i]))
                    if (i <= 0 || !char.IsDigit(name[i]))
                        return false;

            return true;
        }

        /// <summary>
        /// Index is on an opening quote or '&lt;'; on success it moves to the matching quote or
        /// '&gt;', requiring a letter first and then letters or digits. Serves (?P&lt;name&gt;,
        /// (?'name' and (?&lt;name&gt;.
        /// </summary>
        static bool ConsumeGroupName(string literal, ref int index)
        {
            var start = index;
            if (start < literal.Length)
            {
                var a = literal[start];

                if (a is '\'' or '<')
                {
                    start++;
                    if (start < literal.Length && char.IsLetter(literal[start]))
                    {
                        start++;
                        while (start < literal.Length && char.IsLetterOrDigit(literal[start])) start++;

                        if (start < literal.Length)
                        {
                            if (a == '\'' && literal[start] == '\'' || a == '<' && literal[start] == '>')
                            {
                                index = start;
                                return true;
                            }
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Index is on '(' and moves only as far as the recognized prefix; the character at the
        /// final index is the last one in the GroupingOpen token.
        /// </summary>
        static void ConsumeSubpatternOpening(string literal, ref int index)
        {
            var start = index + 1;
            if (start < literal.Length)
            {
                // Without '?' the group is plain and the token is just '('.
                if (literal[start] == '?')
                {
                    index = start;
                    if ((start = start + 1) >= literal.Length) return;

                    switch (literal[start])
                    {
                        // atomic or not recorded patterns
                        case '!' or ':':
                            index = start;
                            break;
                        case 'P':
                            start++;
                            // named group python (?P<name>...)
                            if (ConsumeGroupName(literal, ref start))
                                index = start;
                            break;
                        // named group .NET (?'name'...) or (?<name>...)
                        case '\'' or '<':
                            // '<' also starts the lookbehind forms (?<= and (?<!; there
                            // ConsumeGroupName fails on the non-letter and the token stays '(?'.
                            if (ConsumeGroupName(literal, ref start))
                                index = start;
                            break;
                        case var _:
                            // flags
                            {
                                // For inline flags, (?i: takes the colon into the token, while for
                                // (?i) index stops on the last flag, so the ')' is later read as a
                                // GroupingClose matching the opening just counted. A lookahead
                                // such as (?= matches no flag and keeps the token at '(?'.
                                const string flags = "imsxUXJ";
                                while (start < literal.Length && flags.IndexOf(literal[start]) >= 0) start++;
                                if (start > index + 1 && start < literal.Length)
                                {
                                    if (literal[start] == ':')
                                    {
                                        index = start;
                                    }
                                    else if (literal[start] == ')')
                                    {
                                        index = start - 1;
                                    }
                                }
                            }
                            break;
                    }
                }
            }
        }

        /// <summary>Consumes upto two hexedecimal characters</summary>
        static bool TryRead2Hex(string literal, ref int index)
        {
            // Index is on 'x'; on success it ends on the last of one or two hex digits, e.g. \xA
            // stops after one digit.
            var start = index + 1;

            while (start < literal.Length && (start < index + 3 && IsHexChar(literal[start]))) 
                start += 1;

            if (start > index + 1)
            {
                index = start - 1;
                return true;
            }

            return false;
        }

        /// <summary>Consumes upto two or three octal characters</summary>
        static bool TryRead2Oct(string literal, ref int index)
        {
            // Unlike the hex reader, index starts on the first digit itself, which counts toward
            // max: a leading '0' allows three digits in all, any other first digit two.
            if (IsOctChar(literal[index]))
            {
                var max = literal[index] == '0' ? 3 : 2;
                var start = index;

                while (start < literal.Length && (start < (index + max) && IsOctChar(literal[start])))
                    start += 1;

                if (start > index)
                {
                    index = start - 1;
                    return true;
                }
            }

            return false;
        }

        static bool IsHexChar(char c)
        {
            return c is >= '0' and <= '9' or >= 'a' and <= 'f' or >= 'A' and <= 'F';
        }

        static bool IsOctChar(char c)
        {
            return c is >= '0' and <= '8';
        }

        static bool TryReadUnicodeProperty(string literal, ref int index)
        {
            // Index is on p or P; on success it ends either on the '}' of a braced name made of
            // letters, or on the single category letter that follows.
            if (literal[index + 1] == '{')
            {
                var a = index + 2;
                while (a < literal.Length && char.IsLetter(literal[a])) a++;
                if (a < literal.Length && a > index + 2 && literal[a] == '}')
                {
                    index = a;
                    return true;
                }
            }
            // https://www.pcre.org/original/doc/html/pcrepattern.html
            // Alphabetic category
            else if (s_unicodeProperty.Contains(literal[index + 1]))
            {
                index += 1;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Decodes a non-special escape sequence to its real representation according to http://www.php.net/manual/en/language.types.string.php.
        /// </summary>
        private static bool TryDecodeEscapedCharacter(char escaped, out char decoded)
        {
            decoded = escaped;

            switch (escaped)
            {
                case 'n': decoded = '\n'; return true;
                case 'r': decoded = '\r'; return true;
                case 't': decoded = '\t'; return true;
                case 'v': decoded = '\v'; return true;
                case 'e': decoded = '\x1B'; return true;
                case 'f': decoded = '\f'; return true;

                // These escapes decode to the character itself, so decoded keeps its initial
                // value.
                case '\"':
                case '$':
                case '\\':
                    return true;

                // False tells ConsumeChar to keep the backslash.
                default:
                    return false;
            }
        }

        /// <summary>
        /// Entered with index on the first octal digit; it reads up to three digits and leaves
        /// index on the last one. The value is masked to a byte, e.g. 101 gives 65, and 777 gives
        /// 511 &amp; 0xFF = 255.
        /// </summary>
        private static char DecodeOctCharacter(string literal, ref int index)
        {
            int start = index;
            int dec = 0;
            while ((index - start) < 3 && index < literal.Length)
            {
                char c = literal[index];
                if (c < '0' || c > '7')
                    break;

                dec = (dec * 8) + (c - '0');
                index++;
            }

            index--;

            return (char)(dec & 0xFF);
        }

        /// <summary>
        /// Entered on 'x'; reads at most two hex digits and leaves index on the last one. With no
        /// digit after x it returns 'x' itself.
        /// </summary>
        private static char DecodeHexCharacter(string literal, ref int index)
        {
            index++;
            int start = index;
            int dec = 0;
            while ((index - start) < 2 && index < literal.Length)
            {
                char c = literal[index];
                if (c >= '0' && c <= '9')
                    dec = (dec * 16) + (c - '0');
                else if (c >= 'a' && c <= 'f')
                    dec = (dec * 16) + (c - 'a' + 10);
                else if (c >= 'A' && c <= 'F')
                    dec = (dec * 16) + (c - 'A' + 10);
                else
                    break;

                index++;
            }

            if (start == index)
            {
                return 'x';
            }

            index--;

            return (char)dec;
        }

        /// <summary>
        /// Entered on 'u'; expects '{', at most two hex digits and then '}', ending with index on
        /// '}'. Any other shape returns 'u'.
        /// </summary>
        private static char DecodeUnicodeCharacter(string literal, ref int index)
        {
            index++;
            if (index >= literal.Length || literal[index] != '{')
            {
                return 'u';
            }

            index++;
            int start = index;
            int dec = 0;
            while ((index - start) < 2 && index < literal.Length)
            {
                char c = literal[index];
                if (c >= '0' && c <= '9')
                    dec = (dec * 16) + (c - '0');
                else if (c >= 'a' && c <= 'f')
                    dec = (dec * 16) + (c - 'a' + 10);
                else if (c >= 'A' && c <= 'F')
                    dec = (dec * 16) + (c - 'A' + 10);
                else
                    break;

                index++;
            }

            if (start == index)
            {
                return 'u';
            }

            if (index >= literal.Length || literal[index] != '}')
            {
                index = start;
                return 'u';
            }

            return (char)dec;
        }

        /// <summary>
        /// Index is on '{'; accepts one or more digits, then an optional comma with optional
        /// digits, then '}', and on success leaves index on '}'. E.g. {2,5} and {3,} pass, while
        /// {,5} fails because a digit must come first.
        /// </summary>
        private static bool TryReadQuantifier(string literal, ref int index)
        {
            var iter = index + 1;

            while (iter < literal.Length && char.IsDigit(literal[iter]))
                iter += 1;

            if (iter < literal.Length && iter > (index + 1))
            {
                if (literal[iter] == ',')
                {
                    iter++;

                    while (iter < literal.Length && char.IsDigit(literal[iter]))
                        iter += 1;
                }

                // After the comma loop, iter can equal literal.Length, so the bound is checked
                // before reading.
                if (iter < literal.Length && literal[iter] == '}')
                {
                    index = iter;
                    return true;
                }
            }

            return false;
        }

        // \p{Lu} as \pLu - only these
        static readonly HashSet<char> s_unicodeProperty = new() { 'C', 'L', 'M', 'N', 'P', 'S', 'Z' };
    }
}
