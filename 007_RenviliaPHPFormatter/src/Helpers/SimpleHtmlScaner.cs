using System;
using Renvilia.PHP.Text;

namespace Renvilia.PHP.Formatter.Helpers
{
    /// <summary>
    /// Scanner of the HTML around PHP code, fed line by line. The state is kept between the lines, so
    /// after the tokens of a line are read, <see cref="State"/> tells where the next line starts
    /// (in a tag, a comment, a script, ...).
    /// </summary>
    public class SimpleHtmlScaner
    {
        public enum HtmlState
        {
            /// <summary>Text content, outside of tags.</summary>
            STATE_HTML,

            /// <summary>Inside a tag, after its name: attributes.</summary>
            AT_ATTRIBS,

            /// <summary>Inside <c>&lt;!-- --&gt;</c>.</summary>
            STATE_COMMENT,

            /// <summary>Inside <c>&lt;!DOCTYPE ...&gt;</c> (or another <c>&lt;!...&gt;</c> declaration).</summary>
            STATE_DOCTYPE,

            /// <summary>Inside <c>&lt;?xml ... ?&gt;</c>.</summary>
            STATE_XML,

            /// <summary>In the content of <c>pre</c> or <c>textarea</c>, whose whitespace is a part of the content.</summary>
            STATE_SINGLE_TAG_NOCONTENT,

            /// <summary>In the content of <c>script</c>.</summary>
            STATE_HTML_JAVASCRIPT_CONTENT,
        }

        string _source = string.Empty;
        int _index;

        /// <summary>Name of the tag being read (in <see cref="HtmlState.AT_ATTRIBS"/>) or of the element whose content is being read.</summary>
        string _tagName = string.Empty;

        /// <summary>Whether the tag being read is a closing tag.</summary>
        bool _closingTag;

        /// <summary>Quote of the attribute value being read, or <c>'\0'</c>.</summary>
        char _quote;

        /// <summary>State at the current position.</summary>
        public HtmlState State { get; private set; } = HtmlState.STATE_HTML;

        /// <summary>Whether the text given to <see cref="Initialize"/> has characters not read yet.</summary>
        public bool TokensAvailable => _index < _source.Length;

        /// <summary>
        /// Sets the next text (a line) to read; the state stays as the previous text left it.
        /// </summary>
        public SimpleHtmlScaner Initialize(string data)
        {
            _source = data ?? string.Empty;
            _index = 0;
            return this;
        }

        /// <summary>
        /// Reads one token (a tag name, an attribute, a piece of text, comment, script, ...) and updates <see cref="State"/>.
        /// </summary>
        /// <returns>Span of the token in the text given to <see cref="Initialize"/>.</returns>
        public Span GetNextToken()
        {
            int start = _index;
            if (_index >= _source.Length)
            {
                return new Span(start, 0);
            }

            switch (State)
            {
                case HtmlState.STATE_HTML:
                    ReadContent();
                    break;

                case HtmlState.AT_ATTRIBS:
                    ReadAttributes();
                    break;

                case HtmlState.STATE_COMMENT:
                    ReadUntil("-->");
                    break;

                case HtmlState.STATE_DOCTYPE:
                    ReadUntil(">");
                    break;

                case HtmlState.STATE_XML:
                    ReadUntil("?>");
                    break;

                case HtmlState.STATE_SINGLE_TAG_NOCONTENT:
                case HtmlState.STATE_HTML_JAVASCRIPT_CONTENT:
                    ReadRawContent();
                    break;
            }

            if (_index == start)
            {
                _index++; // always move on
            }

            return Span.FromBounds(start, _index);
        }

        bool At(string text) => string.Compare(_source, _index, text, 0, text.Length, StringComparison.OrdinalIgnoreCase) == 0;

        void ReadContent()
        {
            if (_source[_index] != '<')
            {
                // text up to the next tag
                var next = _source.IndexOf('<', _index);
                _index = next < 0 ? _source.Length : next;
            }
            else if (At("<!--"))
            {
                _index += 4;
                State = HtmlState.STATE_COMMENT;
            }
            else if (At("<?xml"))
            {
                _index += 5;
                State = HtmlState.STATE_XML;
            }
            else if (At("<!"))
            {
                _index += 2;
                State = HtmlState.STATE_DOCTYPE;
            }
            else if (!ReadTagName())
            {
                _index++; // a lone '<'
            }
        }

        /// <summary>Reads <c>&lt;name</c> or <c>&lt;/name</c> and enters the tag.</summary>
        bool ReadTagName()
        {
            int i = _index + 1;
            bool closing = i < _source.Length && _source[i] == '/';
            if (closing) i++;

            int nameStart = i;
            while (i < _source.Length && (char.IsLetterOrDigit(_source[i]) || _source[i] == '-' || _source[i] == ':' || _source[i] == '_'))
            {
                i++;
            }

            if (i == nameStart || !char.IsLetter(_source[nameStart]))
            {
                return false;
            }

            _tagName = _source.Substring(nameStart, i - nameStart);
            _closingTag = closing;
            _quote = '\0';
            _index = i;
            State = HtmlState.AT_ATTRIBS;
            return true;
        }

        void ReadAttributes()
        {
            var ch = _source[_index];
            if (_quote != '\0')
            {
                // attribute value, may continue on next lines
                var end = _source.IndexOf(_quote, _index);
                if (end < 0)
                {
                    _index = _source.Length;
                }
                else
                {
                    _index = end + 1;
                    _quote = '\0';
                }
            }
            else if (ch == '"' || ch == '\'')
            {
                _quote = ch;
                _index++;
            }
            else if (ch == '>' || (ch == '/' && _index + 1 < _source.Length && _source[_index + 1] == '>'))
            {
                bool selfClosing = ch == '/';
                _index += selfClosing ? 2 : 1;
                State = selfClosing || _closingTag ? HtmlState.STATE_HTML : ContentState(_tagName);
            }
            else
            {
                // attribute name, '=', whitespace
                _index++;
                while (_index < _source.Length && "\"'>/".IndexOf(_source[_index]) < 0)
                {
                    _index++;
                }
            }
        }

        static HtmlState ContentState(string tagName)
        {
            if (tagName.Equals("script", StringComparison.OrdinalIgnoreCase))
            {
                return HtmlState.STATE_HTML_JAVASCRIPT_CONTENT;
            }

            if (tagName.Equals("pre", StringComparison.OrdinalIgnoreCase) || tagName.Equals("textarea", StringComparison.OrdinalIgnoreCase))
            {
                return HtmlState.STATE_SINGLE_TAG_NOCONTENT;
            }

            return HtmlState.STATE_HTML;
        }

        /// <summary>Content of script, pre or textarea, up to its closing tag.</summary>
        void ReadRawContent()
        {
            var closing = "</" + _tagName;
            var end = _source.IndexOf(closing, _index, StringComparison.OrdinalIgnoreCase);
            if (end < 0)
            {
                _index = _source.Length;
            }
            else if (end > _index)
            {
                _index = end;
            }
            else
            {
                ReadTagName();
            }
        }

        void ReadUntil(string terminator)
        {
            var end = _source.IndexOf(terminator, _index, StringComparison.Ordinal);
            if (end < 0)
            {
                _index = _source.Length;
            }
            else
            {
                _index = end + terminator.Length;
                State = HtmlState.STATE_HTML;
            }
        }
    }
}
