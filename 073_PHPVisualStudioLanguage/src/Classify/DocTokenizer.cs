using Renvilia.PHP.DocComments.Parser;
using Span = Renvilia.PHP.Text.Span;

namespace PHP.VisualStudio.Language.Classify
{
    /// <summary>
    /// Splits the text of a doc comment into the tokens the classifier colours: <c>/**</c>, <c>*/</c>, the leading
    /// <c>*</c> of lines and the <c>@tag</c> at a line's start, with white space, line breaks and other text between.
    /// The reading position is the end of the state's current token.
    /// </summary>
    internal sealed class DocTokenizer
    {
        readonly string _text;

        DocTokenizer(string text)
        {
            _text = text ?? string.Empty;
        }

        public static DocTokenizer Create(string text, out DocTokenizerState state)
        {
            state = DocTokenizerState.Initial;
            return new DocTokenizer(text);
        }

        /// <summary>Reads the next token into <paramref name="state"/>; <c>false</c> at the end of the text.</summary>
        public bool TryRead(ref DocTokenizerState state)
        {
            int pos = state.CurrentToken.Span.IsValid ? state.CurrentToken.Span.End : 0;
            if (pos >= _text.Length)
            {
                state.EOF = true;
                return false;
            }

            bool lineBeginning = state.IsLineBeginning;
            char c = _text[pos];
            int end = pos + 1;
            DocTokens kind;

            if (pos == 0 && string.CompareOrdinal(_text, 0, "/**", 0, 3) == 0)
            {
                kind = DocTokens.DOC_OPEN;
                end = 3;
            }
            else if (c == '*' && end < _text.Length && _text[end] == '/')
            {
                kind = DocTokens.DOC_CLOSE;
                end++;
                lineBeginning = false;
            }
            else if (c == '\r' || c == '\n')
            {
                kind = DocTokens.DOC_NEWLINE;
                if (c == '\r' && end < _text.Length && _text[end] == '\n') end++;
                lineBeginning = true;
            }
            else if (c == ' ' || c == '\t')
            {
                kind = DocTokens.DOC_WHITESPACE;
                while (end < _text.Length && (_text[end] == ' ' || _text[end] == '\t')) end++;
            }
            else if (c == '*' && lineBeginning)
            {
                kind = DocTokens.DOC_ASTERISK;
            }
            else if (c == '@' && lineBeginning && end < _text.Length && IsTagChar(_text[end]))
            {
                kind = DocTokens.DOC_TAG;
                while (end < _text.Length && IsTagChar(_text[end])) end++;
                lineBeginning = false;
            }
            else
            {
                kind = DocTokens.DOC_TEXT;
                while (end < _text.Length && !char.IsWhiteSpace(_text[end])
                    && !(_text[end] == '*' && end + 1 < _text.Length && _text[end + 1] == '/')) end++;
                lineBeginning = false;
            }

            state = new DocTokenizerState(kind, new Span(pos, end - pos), lineBeginning);
            return true;
        }

        static bool IsTagChar(char c) => char.IsLetterOrDigit(c) || c == '_' || c == '-' || c == ':' || c == '\\';
    }
}
