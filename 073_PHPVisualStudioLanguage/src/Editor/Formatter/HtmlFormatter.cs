using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using HtmlAgilityPack.Artifacts;
using Renvilia.VisualStudio.Html.Formatting;

namespace PHP.VisualStudio.Language.Editor.Formatter
{
    /// <summary>
    /// Re-indents the markup of a document with server code: each line starts at the nesting depth of the HTML
    /// elements open before it (a line that starts with a closing tag at the depth of its element). The text of the
    /// lines is kept; artifacts (server code), comments and the contents of <c>pre</c>, <c>textarea</c>,
    /// <c>script</c> and <c>style</c> are kept as written, script and style being left to their own formatters.
    /// </summary>
    internal sealed class HtmlFormatter
    {
        static readonly HashSet<string> s_voidElements = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "area", "base", "br", "col", "command", "embed", "hr", "img", "input", "keygen", "link", "meta", "param", "source", "track", "wbr",
        };

        /// <summary>Elements whose contents are not markup.</summary>
        static readonly HashSet<string> s_rawTextElements = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "script", "style", "pre", "textarea",
        };

        /// <summary>Elements an opening tag of the same name closes implicitly.</summary>
        static readonly HashSet<string> s_selfNestingClosed = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "li", "option", "tr", "td", "th", "dt", "dd", "p",
        };

        readonly IHtmlFormattingOptions _options;

        public HtmlFormatter(HtmlExternalFormatters externalFormatters, IHtmlFormattingOptions options)
        {
            _options = options ?? throw new ArgumentNullException(nameof(options));
        }

        /// <summary>The whole text, re-indented.</summary>
        public string Format(ITextProvider text, ArtifactCollection artifacts)
        {
            return FormatRange(text, new TextRange(0, text.Length), artifacts, out _, out _);
        }

        /// <summary>
        /// Re-indents the lines that <paramref name="range"/> touches. <paramref name="actualRange"/> is the range of
        /// those whole lines and <paramref name="originalText"/> their text before formatting; the result replaces it.
        /// </summary>
        public string FormatRange(ITextProvider text, ITextRange range, ArtifactCollection artifacts, out ITextRange actualRange, out string originalText)
        {
            string source = text.GetText(new TextRange(0, text.Length));
            int start = Math.Max(0, Math.Min(range.Start, source.Length));
            int end = Math.Max(start, Math.Min(range.End, source.Length));
            while (start > 0 && !NewLineUtils.IsNewLineCharacter(source[start - 1])) start--;
            while (end < source.Length && !NewLineUtils.IsNewLineCharacter(source[end])) end++;

            actualRange = new TextRange(start, end);
            originalText = source.Substring(start, end - start);

            var scanner = new Scanner(source, artifacts);
            var result = new StringBuilder(originalText.Length + 64);
            int lineStart = 0;
            while (lineStart <= source.Length)
            {
                int lineEnd = lineStart;
                while (lineEnd < source.Length && !NewLineUtils.IsNewLineCharacter(source[lineEnd])) lineEnd++;
                int next = lineEnd + NewLineUtils.NewLineLength(source, lineEnd);

                if (lineStart >= start && lineStart <= end)
                {
                    result.Append(FormatLine(source, lineStart, lineEnd, scanner));
                    if (lineEnd < end) result.Append(source, lineEnd, next - lineEnd);
                }

                scanner.Advance(lineEnd);
                if (lineStart >= end || next == lineStart) break;
                lineStart = next;
            }

            return result.ToString();
        }

        string FormatLine(string source, int lineStart, int lineEnd, Scanner scanner)
        {
            int textStart = lineStart;
            while (textStart < lineEnd && (source[textStart] == ' ' || source[textStart] == '\t')) textStart++;

            if (textStart == lineEnd || scanner.IsVerbatimAt(lineStart))
            {
                // blank lines lose their trailing white space; kept text stays as it is
                return textStart == lineEnd && !scanner.IsVerbatimAt(lineStart) ? string.Empty : source.Substring(lineStart, lineEnd - lineStart);
            }

            // a closing tag goes at the depth of its element; an opening tag that closes an element of the same
            // name (li, td, ...) goes at that element's depth
            int depth = scanner.DepthOfTagAt(textStart);

            int indentSize = _options.IndentType == IndentType.Tabs ? Math.Max(1, _options.TabSize) : Math.Max(0, _options.IndentSize);
            string indent = IndentBuilder.GetIndentString(Math.Max(0, depth) * indentSize, _options.IndentType, Math.Max(1, _options.TabSize));
            return indent + source.Substring(textStart, lineEnd - textStart);
        }

        /// <summary>Walks the markup, keeping the stack of open elements.</summary>
        sealed class Scanner
        {
            readonly string _text;
            readonly List<ITextRange> _artifacts;
            readonly List<string> _open = new List<string>();
            int _pos;

            /// <summary>End of the comment, raw text or artifact the position is in; -1 when none.</summary>
            int _verbatimEnd = -1;

            public Scanner(string text, ArtifactCollection artifacts)
            {
                _text = text;
                _artifacts = artifacts == null
                    ? new List<ITextRange>()
                    : artifacts.Cast<ITextRange>().Where(a => a.Length > 0).OrderBy(a => a.Start).ToList<ITextRange>();
            }

            /// <summary>Whether <paramref name="position"/> (reached by <see cref="Advance"/>) is inside text kept as written.</summary>
            public bool IsVerbatimAt(int position) => _verbatimEnd > position;

            /// <summary>The depth at which the text at <paramref name="position"/> starts, given the tag there.</summary>
            public int DepthOfTagAt(int position)
            {
                if (position >= _text.Length || _text[position] != '<')
                {
                    return _open.Count;
                }
                bool closing = position + 1 < _text.Length && _text[position + 1] == '/';
                string name = ReadName(position + (closing ? 2 : 1));
                if (name.Length == 0)
                {
                    return _open.Count;
                }
                if (closing)
                {
                    int i = LastOpen(name);
                    return i >= 0 ? i : _open.Count;
                }
                return ClosesLastOpen(name) ? _open.Count - 1 : _open.Count;
            }

            /// <summary>Index of the innermost open element named <paramref name="name"/>, or -1.</summary>
            int LastOpen(string name) => _open.FindLastIndex(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));

            /// <summary>Whether an opening tag named <paramref name="name"/> implicitly closes the innermost open element.</summary>
            bool ClosesLastOpen(string name) =>
                s_selfNestingClosed.Contains(name) && _open.Count > 0 && string.Equals(_open[_open.Count - 1], name, StringComparison.OrdinalIgnoreCase);

            /// <summary>Scans the text up to <paramref name="position"/>.</summary>
            public void Advance(int position)
            {
                while (_pos < position && _pos < _text.Length)
                {
                    if (_verbatimEnd > _pos)
                    {
                        _pos = _verbatimEnd;
                        continue;
                    }

                    var artifact = ArtifactAt(_pos);
                    if (artifact != null)
                    {
                        _verbatimEnd = artifact.End;
                        continue;
                    }

                    if (_text[_pos] != '<')
                    {
                        _pos++;
                        continue;
                    }

                    if (string.CompareOrdinal(_text, _pos, "<!--", 0, 4) == 0)
                    {
                        int close = _text.IndexOf("-->", _pos + 4, StringComparison.Ordinal);
                        _verbatimEnd = close < 0 ? _text.Length : close + 3;
                        continue;
                    }

                    if (_pos + 1 < _text.Length && (_text[_pos + 1] == '!' || _text[_pos + 1] == '?'))
                    {
                        _pos = TagEnd(_pos);
                        continue;
                    }

                    bool closing = _pos + 1 < _text.Length && _text[_pos + 1] == '/';
                    string name = ReadName(_pos + (closing ? 2 : 1));
                    if (name.Length == 0)
                    {
                        _pos++;
                        continue;
                    }

                    int tagEnd = TagEnd(_pos);
                    if (closing)
                    {
                        int i = LastOpen(name);
                        if (i >= 0) _open.RemoveRange(i, _open.Count - i);
                    }
                    else if (!s_voidElements.Contains(name) && !(tagEnd >= 2 && _text[tagEnd - 2] == '/'))
                    {
                        if (ClosesLastOpen(name))
                        {
                            _open.RemoveAt(_open.Count - 1);
                        }
                        _open.Add(name);

                        if (s_rawTextElements.Contains(name))
                        {
                            // the contents, up to the closing tag, are kept as written
                            int close = _text.IndexOf("</" + name, tagEnd, StringComparison.OrdinalIgnoreCase);
                            _verbatimEnd = close < 0 ? _text.Length : close;
                        }
                    }
                    _pos = tagEnd;
                }
            }

            ITextRange ArtifactAt(int position)
            {
                foreach (var a in _artifacts)
                {
                    if (a.Start > position) break;
                    if (position < a.End) return a;
                }
                return null;
            }

            /// <summary>The position after the '>' of the tag at <paramref name="start"/>, skipping quoted values and artifacts.</summary>
            int TagEnd(int start)
            {
                char quote = '\0';
                for (int i = start + 1; i < _text.Length; i++)
                {
                    var artifact = ArtifactAt(i);
                    if (artifact != null)
                    {
                        i = artifact.End - 1;
                        continue;
                    }
                    char c = _text[i];
                    if (quote != '\0')
                    {
                        if (c == quote) quote = '\0';
                    }
                    else if (c == '"' || c == '\'')
                    {
                        quote = c;
                    }
                    else if (c == '>')
                    {
                        return i + 1;
                    }
                    else if (c == '<' && i > start + 1)
                    {
                        return i; // an unclosed tag ends where the next one starts
                    }
                }
                return _text.Length;
            }

            string ReadName(int start)
            {
                int end = start;
                while (end < _text.Length && (char.IsLetterOrDigit(_text[end]) || _text[end] == '-' || _text[end] == ':' || _text[end] == '_')) end++;
                return _text.Substring(start, end - start);
            }
        }
    }
}
