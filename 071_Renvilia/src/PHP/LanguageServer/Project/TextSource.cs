/*
 * Holds an in-memory copy of source text together with its line-break table and a version number,
 * for the parser's ITextSource. UpdateText replaces the text and the line table together, then
 * raises OnTextChanged with the first offset where the new text differs.
 */
using Renvilia.PHP.CodeSense.Parser;
using System;
using Renvilia.PHP.Text;
using Newtonsoft.Json;

namespace Renvilia.PHP.LanguageServer.Project
{
    internal class TextSource : ITextSource
    {
        private string _code;
        private ILineBreaks _lines;
        private int _version;

        public ILineBreaks Lines => _lines;

        public event EventHandler<TextSourceChangedEvent> OnTextChanged;

        public TextSource(string code, int version = 0)
            : this(code, LineBreaks.Create(code))
        {
            _version = version;
        }

        private TextSource(string code, ILineBreaks lines)
        {
            this._code = code;
            this._lines = lines;
        }

        /// <summary>
        /// Finds the first index where the old and new text differ; if the new text equals or
        /// extends the old one, or is cut short, firstChange ends at the first index past the
        /// shared part. For example "abcd" to "abXd" reports 2, and "abcd" to "ab" also reports 2.
        /// </summary>
        public void UpdateText(string code, int version)
        {
            int firstChange = code.Length;
            
            for (int i = 0; i < code.Length; i++)
            {
                if (_code.Length <= i || _code[i] != code[i])
                {
                    firstChange = i;
                    break;
                }
            }

            this._code = code;
            this._lines = LineBreaks.Create(code);
            this._version = version;

            OnTextChanged?.Invoke(this, new TextSourceChangedEvent() { PositionFrom = firstChange });
        }

        /// <summary>
        /// Indexes that are negative or past the end read as '\0' instead of throwing.
        /// </summary>
        public char this[int index] => index >= 0 && index < _code.Length ? _code[index] : '\0';

        public int Length => _code.Length;

        public int LineCount => _lines.Count + 1;

        public int Version => _version;

        public int GetLineNumberFromPosition(int position) => _lines.GetLineFromPosition(position);

        public Span GetLineSpan(int line) => TextUtils.GetLineSpan(_lines, line);

        public string GetText(Span span) => _code.Substring(span.Start, span.Length);

        public string GetText() => _code;
    }

    internal class TextSourceChangedEvent
    {
        public int PositionFrom { get; set; }
    }
}
