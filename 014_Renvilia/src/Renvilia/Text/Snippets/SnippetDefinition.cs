/*
 * Converts between TextMate snippet text and an array of segments, and renders that array back as
 * TextMate text or plain text. FromTexMate scans the string one character at a time, collecting
 * literal characters in a buffer that is flushed into a Text segment just before each marker
 * segment is added and once at the end, so segment order follows the source. Braced markers are
 * read by TryReadBraced, and the small helpers decide what counts as a digit, a name or an escape.
 * A default instance holds a null array, so IsEmpty, enumeration, Equals and GetHashCode treat
 * null like an empty array.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Renvilia.Text.Snippets
{
    /// <summary>
    /// An immutable code snippet: text with numbered cursor stops, placeholders and variables, read
    /// from and written to the TextMate snippet syntax (<c>$1</c>, <c>${1:default}</c>, <c>$0</c>,
    /// <c>$TM_SELECTED_TEXT</c>, with <c>\$</c>, <c>\}</c> and <c>\\</c> as escapes).
    /// </summary>
    public readonly struct SnippetDefinition : IEnumerable<SnippetSegment>
    {
        /// <summary>
        /// Null for Empty and any default instance; the constructor stores the array it is given as
        /// it is.
        /// </summary>
        readonly SnippetSegment[] _segments;

        internal SnippetDefinition(SnippetSegment[] segments)
        {
            _segments = segments;
        }

        /// <summary>
        /// Being default, Empty has a null array rather than a zero-length one, which is why
        /// members test for null.
        /// </summary>
        public static SnippetDefinition Empty => default;

        public bool IsEmpty => _segments == null || _segments.Length == 0;

        /// <summary>
        /// Reads a snippet in TextMate syntax; <c>null</c> or an empty text gives <see cref="Empty"/>.
        /// Nested placeholders are not supported, and the default text of a variable is dropped.
        /// </summary>
        public static SnippetDefinition FromTexMate(string snippet)
        {
            if (string.IsNullOrEmpty(snippet))
            {
                return Empty;
            }

            var segments = new List<SnippetSegment>();
            // Holds the literal characters read since the last marker, with escapes already
            // removed.
            var text = new StringBuilder();

            // An empty buffer adds nothing, so two adjacent markers are not separated by an empty
            // Text segment.
            void FlushText()
            {
                if (text.Length != 0)
                {
                    segments.Add(SnippetSegment.Text(text.ToString()));
                    text.Clear();
                }
            }

            int i = 0;
            while (i < snippet.Length)
            {
                var c = snippet[i];

                // Only a backslash before $, } or \ is an escape; any other backslash, or one at
                // the very end, stays as literal text.
                if (c == '\\' && i + 1 < snippet.Length && IsEscapable(snippet[i + 1]))
                {
                    text.Append(snippet[i + 1]);
                    i += 2;
                    continue;
                }

                // A $ as the last character fails this test and is kept as literal text.
                if (c == '$' && i + 1 < snippet.Length)
                {
                    var next = snippet[i + 1];

                    // A digit run gives a tab stop, e.g. "$12x" becomes TabStop 12 followed by
                    // Text "x".
                    if (char.IsDigit(next))
                    {
                        // $1
                        int end = SkipDigits(snippet, i + 1);
                        FlushText();
                        segments.Add(SnippetSegment.TabStop(ParseIndex(snippet, i + 1, end)));
                        i = end;
                        continue;
                    }

                    // A name starts with an ASCII letter or underscore and goes on with those or
                    // digits, e.g. "$TM_FILENAME." gives Variable TM_FILENAME and then Text ".".
                    if (IsNameStart(next))
                    {
                        // $NAME
                        int end = SkipName(snippet, i + 1);
                        FlushText();
                        segments.Add(SnippetSegment.Variable(snippet.Substring(i + 1, end - i - 1)));
                        i = end;
                        continue;
                    }

                    // When the braced form cannot be read, the $ falls through as literal text and
                    // scanning continues at the brace, e.g. "${1" stays the Text "${1".
                    if (next == '{' && TryReadBraced(snippet, i + 2, out var segment, out var after))
                    {
                        // ${1}, ${1:text}, ${NAME}, ${NAME:text}
                        FlushText();
                        segments.Add(segment);
                        i = after;
                        continue;
                    }
                }

                text.Append(c);
                i++;
            }

            // Keeps any text that follows the last marker.
            FlushText();

            return new SnippetDefinition(segments.ToArray());
        }

        /// <summary>
        /// Reads what follows <c>${</c> at <paramref name="start"/> up to the closing brace.
        /// </summary>
        static bool TryReadBraced(string snippet, int start, out SnippetSegment segment, out int after)
        {
            // These values matter only when true is returned.
            segment = default;
            after = start;

            int end;
            bool isIndex;
            // The first character after "${" decides between a number and a name; anything else,
            // as in "${}" or "${:x}", makes the read fail.
            if (start < snippet.Length && char.IsDigit(snippet[start]))
            {
                end = SkipDigits(snippet, start);
                isIndex = true;
            }
            else if (start < snippet.Length && IsNameStart(snippet[start]))
            {
                end = SkipName(snippet, start);
                isIndex = false;
            }
            else
            {
                return false;
            }

            // The digits or name run to the end of the string, so no closing brace follows.
            if (end >= snippet.Length)
            {
                return false;
            }

            string defaultText = null;
            // Default text runs to the first unescaped }, so "${1:a\}b}" gives Placeholder 1 with
            // "a}b", while in "${1:${2}}" it ends at the first } and the last } is read later as
            // text.
            if (snippet[end] == ':')
            {
                var text = new StringBuilder();
                int i = end + 1;
                for (; i < snippet.Length && snippet[i] != '}'; i++)
                {
                    if (snippet[i] == '\\' && i + 1 < snippet.Length && IsEscapable(snippet[i + 1]))
                    {
                        i++;
                    }

                    text.Append(snippet[i]);
                }

                // No closing brace was found for the default text.
                if (i >= snippet.Length)
                {
                    return false;
                }

                defaultText = text.ToString();
                end = i;
            }
            else if (snippet[end] != '}')
            {
                return false;
            }

            after = end + 1;

            if (isIndex)
            {
                // The number is read again from start; the digit run ends where it did above. A
                // present but empty default, "${1:}", still gives a Placeholder with empty text,
                // not a TabStop.
                var index = ParseIndex(snippet, start, SkipDigits(snippet, start));
                segment = defaultText != null ? SnippetSegment.Placeholder(index, defaultText) : SnippetSegment.TabStop(index);
            }
            else
            {
                segment = SnippetSegment.Variable(snippet.Substring(start, SkipName(snippet, start) - start));
            }

            return true;
        }

        /// <summary>
        /// The same three characters are unescaped by SnippetBuilder.AddPlaceholder.
        /// </summary>
        static bool IsEscapable(char c) => c == '$' || c == '}' || c == '\\';

        /// <summary>
        /// Only ASCII letters and underscore count, so a name never starts with a digit.
        /// </summary>
        static bool IsNameStart(char c) => c == '_' || (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z');

        static bool IsNameChar(char c) => IsNameStart(c) || char.IsDigit(c);

        static int SkipDigits(string s, int i)
        {
            while (i < s.Length && char.IsDigit(s[i])) i++;
            return i;
        }

        static int SkipName(string s, int i)
        {
            while (i < s.Length && IsNameChar(s[i])) i++;
            return i;
        }

        /// <summary>
        /// NumberStyles.None allows no sign or whitespace; callers pass only digit runs found by
        /// SkipDigits. A run too large for an int makes int.Parse throw an OverflowException.
        /// </summary>
        static int ParseIndex(string s, int start, int end) => int.Parse(s.Substring(start, end - start), NumberStyles.None, CultureInfo.InvariantCulture);

        /// <summary>
        /// Writes the snippet in TextMate syntax; an empty snippet gives an empty string.
        /// </summary>
        public string GetTexMateSnippet()
        {
            if (IsEmpty)
            {
                return string.Empty;
            }

            var result = new StringBuilder();
            for (int i = 0; i < _segments.Length; i++)
            {
                var segment = _segments[i];

                // braces keep a number or name apart from word characters right after it
                var followedByWordChar = i + 1 < _segments.Length
                    && _segments[i + 1].Type == SnippetSegment.SegmenType.Text
                    && _segments[i + 1].Value.Length != 0
                    && IsNameChar(_segments[i + 1].Value[0]);

                switch (segment.Type)
                {
                    // Text outside braces escapes $ and \ but not }, matching the parser, which
                    // reads a lone } as text.
                    case SnippetSegment.SegmenType.Text:
                        AppendEscaped(result, segment.Value, escapeBrace: false);
                        break;

                    case SnippetSegment.SegmenType.TabStop:
                        // Value holds the number as text. Braces are needed because a digit also
                        // counts as a name character: TabStop 1 before Text "2x" is written
                        // "${1}2x", since "$12x" would read back as tab stop 12.
                        result.Append(followedByWordChar ? "${" + segment.Value + "}" : "$" + segment.Value);
                        break;

                    // A placeholder is always braced with its Index, and } inside its default text
                    // is escaped so it does not close the marker.
                    case SnippetSegment.SegmenType.Placeholder:
                        result.Append("${").Append(segment.Index.ToString(CultureInfo.InvariantCulture)).Append(':');
                        AppendEscaped(result, segment.Value, escapeBrace: true);
                        result.Append('}');
                        break;

                    case SnippetSegment.SegmenType.Variable:
                        // E.g. Variable TM_FILENAME before Text "_x" gives "${TM_FILENAME}_x";
                        // "$TM_FILENAME_x" would read back as one longer name.
                        result.Append(followedByWordChar ? "${" + segment.Value + "}" : "$" + segment.Value);
                        break;
                }
            }

            return result.ToString();
        }

        /// <summary>
        /// Puts a backslash before $, \ and, when escapeBrace is set, }, e.g. "a$b" becomes "a\$b".
        /// </summary>
        static void AppendEscaped(StringBuilder result, string text, bool escapeBrace)
        {
            foreach (var c in text)
            {
                if (c == '$' || c == '\\' || (escapeBrace && c == '}'))
                {
                    result.Append('\\');
                }

                result.Append(c);
            }
        }

        /// <summary>
        /// Gets the text the snippet inserts when no value is typed: placeholders give their
        /// default text, variables nothing. Tab stops are left out, or kept as their TextMate
        /// markers (<c>$1</c>) when <paramref name="includeCursors"/>.
        /// </summary>
        public string GetPlainText(bool includeCursors = false)
        {
            if (IsEmpty)
            {
                return string.Empty;
            }

            var result = new StringBuilder();
            foreach (var segment in _segments)
            {
                switch (segment.Type)
                {
                    // A placeholder gives its default text, as if nothing were typed over it.
                    case SnippetSegment.SegmenType.Text:
                    case SnippetSegment.SegmenType.Placeholder:
                        result.Append(segment.Value);
                        break;

                    // Markers are written unbraced, e.g. "$0"; variables have no case and add
                    // nothing.
                    case SnippetSegment.SegmenType.TabStop:
                        if (includeCursors)
                        {
                            result.Append('$').Append(segment.Value);
                        }
                        break;
                }
            }

            return result.ToString();
        }

        /// <summary>
        /// A default instance enumerates no segments.
        /// </summary>
        public IEnumerator<SnippetSegment> GetEnumerator() => ((IEnumerable<SnippetSegment>)(_segments ?? Array.Empty<SnippetSegment>())).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public override string ToString() => GetTexMateSnippet();

        /// <summary>
        /// Whether both snippets have the same segments; two empty snippets are equal.
        /// </summary>
        public bool Equals(SnippetDefinition other)
        {
            // Null counts as empty, so Empty equals a snippet built from zero segments.
            var a = _segments ?? Array.Empty<SnippetSegment>();
            var b = other._segments ?? Array.Empty<SnippetSegment>();
            if (a.Length != b.Length)
            {
                return false;
            }

            for (int i = 0; i < a.Length; i++)
            {
                // Index is compared too, though Text and Variable segments always carry 0.
                if (a[i].Type != b[i].Type || a[i].Index != b[i].Index || !string.Equals(a[i].Value, b[i].Value, StringComparison.Ordinal))
                {
                    return false;
                }
            }

            return true;
        }

        public override bool Equals(object obj) => obj is SnippetDefinition other && Equals(other);

        /// <summary>
        /// Equal snippets give the same TextMate text and so the same hash; null and zero-length
        /// arrays both give 0.
        /// </summary>
        public override int GetHashCode() => IsEmpty ? 0 : GetTexMateSnippet().GetHashCode();

        public static bool operator ==(SnippetDefinition a, SnippetDefinition b) => a.Equals(b);

        public static bool operator !=(SnippetDefinition a, SnippetDefinition b) => !a.Equals(b);
    }
}
