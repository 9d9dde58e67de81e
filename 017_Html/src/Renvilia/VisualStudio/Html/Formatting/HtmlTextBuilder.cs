/*
 * Accumulates formatted output in a StringBuilder while tracking the current line number and
 * current line length, which indent and wrap decisions read. Soft operations add a space, break or
 * indent only when the end of the text does not already provide one. Hard breaks always add a
 * newline. Every newline goes through AppendNewLine, which first strips trailing spaces, tabs and
 * zero-width spaces. Append does not scan its text for line breaks, so text that may contain them
 * must go through AppendCompleteText to keep the line length right.
 */
using System;
using System.Diagnostics.Contracts;
using System.Text;

namespace Renvilia.VisualStudio.Html.Formatting
{
    class HtmlTextBuilder
    {
        private StringBuilder _text;
        private IndentBuilder _indentBuilder;
        private int _currentLine;
        private int _currentLineLength;
        /// <summary>
        /// Sequence written for every break this builder adds, whatever newline style the source
        /// used.
        /// </summary>
        private string _newLine;

        public string Text
        {
            get { return _text.ToString(); }
        }

        public bool IsAtNewLine
        {
            get
            {
                // Also true for an empty builder and after IndentForElement cleared a
                // whitespace-only line.
                return _currentLineLength == 0;
            }
        }

        public char LastCharacter 
        {
            get
            {
                if (_text.Length > 0)
                {
                    return _text[_text.Length - 1];
                }

                // '\0' for an empty builder; it is not whitespace, so an empty builder is treated
                // like a line ending in content by IsWhiteSpace checks.
                return '\0';
            }
        }

        public IndentBuilder IndentBuilder
        {
            get
            {
                return _indentBuilder;
            }
        }

        public int CurrentLine
        {
            get
            {
                return _currentLine;
            }
        }

        public int CurrentLineLength
        {
            get
            {
                return _currentLineLength;
            }
        }
        
        public HtmlTextBuilder(IndentBuilder indentBuilder, string newLine)
        {
            _newLine = newLine;
            _indentBuilder = indentBuilder;

            _text = new StringBuilder();
        }

        internal void CopyLineBreaks(string text)
        {
            // Copies hard breaks from whitespace text only if the output does not already end with
            // a line break (trailing whitespace ignored). E.g. after '<b>' a text with two breaks
            // adds two newlines; after '<b>\n  ' it adds none.
            if (!LineBreakAlreadyAdded())
            {
                var lineBreaks = WhitespaceUtils.CountLineBreaks(text, 0);

                if (lineBreaks > 0)
                {
                    for (int i = 0; i < lineBreaks; i++)
                    {
                        HardLineBreak();
                    }
                }
            }
        }

        /// <summary>
        /// count is a target total, not an increment: e.g. count 2 with one break already at the
        /// end adds one; with two or more it adds none.
        /// </summary>
        public void SoftLineBreaks(int count)
        {
            int lineBreaksAtLastPosition = WhitespaceUtils.CountLineBreaksBeforePosition(_text, _text.Length);

            int lineBreaksMissing = count - lineBreaksAtLastPosition;

            if (lineBreaksMissing > 0)
            {
                for(int i=0; i<lineBreaksMissing; i++)
                {
                    HardLineBreak();
                }
            }
        }
        
        private void AppendNewLine(bool trimTrailingSpaces, bool forceNewLine)
        {
            if (trimTrailingSpaces)
            {
                TrimTrailingSpaces();
            }

            // A soft break at the start of a line does nothing; a forced one always adds a
            // newline, which is how blank lines are produced.
            if (!IsAtNewLine || forceNewLine)
            {
                _text.Append(_newLine);
                _currentLine++;
                _currentLineLength = 0;
            }
        }

        /// <summary>
        /// Inserts indent at current position
        /// </summary>
        /// <remarks>
        /// insert indent only if there is no other character at current line 
        /// </remarks>
        public bool IndentForElement()
        {
            // A whitespace-only current line is removed and replaced by the indent string, so
            // repeated calls do not stack indents. The backward scan stops at the previous
            // newline, or at index -1 when none exists, and then removes everything.
            if (Char.IsWhiteSpace(LastCharacter))
            {
                // make sure only whitespace is on the current line
                bool onlyWhitespaceOnCurrentLine = true;
                int index = _text.Length - 1;
                for (; index >= 0; index--)
                {
                    char lastChar = _text[index];
                    if (Utils.IsNewLineCharacter(lastChar))
                    {
                        break;
                    }

                    if (!Char.IsWhiteSpace(lastChar))
                    {
                        onlyWhitespaceOnCurrentLine = false;
                        break;
                    }
                }

                // remove whitespaces before adding indent
                if (onlyWhitespaceOnCurrentLine)
                {
                    _text.Remove(index + 1, _text.Length - index - 1);
                    _currentLineLength = 0;
                }
            }

            // Nothing is inserted if the line already has content; the return value tells whether
            // indentation was written.
            if (IsAtNewLine)
            {
                Append(_indentBuilder.IndentString);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Inserts indent at current position if attribute should be indented
        /// </summary>
        /// <param name="indentAttribute">attribute is allowed to be indented</param>
        /// <remarks>
        /// insert indent only if there is no other character at current line 
        /// </remarks>
        public bool IndentForAttribute(bool indentAttribute)
        {
            // Mid-line attributes get no indent; at line start the element indent is written plus
            // one single indent when indentAttribute is true.
            if (IsAtNewLine)
            {
                IndentForElement();

                // attribute indent
                if (indentAttribute)
                {
                    Append(_indentBuilder.SingleIndentString);
                }

                return true;
            }

            return false;
        }

        internal void TrimStartAndAppend(string text)
        {
            // An empty trim set makes TrimStart remove leading whitespace.
            text = text.TrimStart(new char[] {});
            Append(text);
        }

        internal void Append(string text)
        {
            _text.Append(text);
            _currentLineLength += text.Length;
        }

        internal void Append(char ch)
        {
            _text.Append(ch);
            _currentLineLength++;
        }

        internal void AppendSpace()
        {
            Append(' ');
        }

        /// <summary>
        /// Appends space, if not already appended
        /// </summary>
        internal void SoftSpace()
        {
            // Adds nothing after a newline either, since newline characters are whitespace; an
            // empty builder does get a space because of the '\0' rule.
            if (!Char.IsWhiteSpace(LastCharacter))
            {
                AppendSpace();
            }
        }

        internal void SoftLineBreak()
        {
            AppendNewLine(trimTrailingSpaces: true, forceNewLine: false);
        }

        internal void HardLineBreak()
        {
            AppendNewLine(trimTrailingSpaces: true, forceNewLine: true);
        }

        private void TrimTrailingSpaces()
        {
            // position of last character which is not space, tab or zero width space - will be adjusted in the loop
            int lastValidCharacterPosition = _text.Length - 1;

            // Skip all trailing spaces, tabs and zero width spaces
            for (; lastValidCharacterPosition >= 0; lastValidCharacterPosition--)
            {
                char lastChar = _text[lastValidCharacterPosition];
                if (lastChar != ' ' && lastChar != '\t' && lastChar != '\u200B')
                {
                    break;
                }
            }

            // Number of spaces removed at the end of the Text
            int removed = _text.Length - lastValidCharacterPosition - 1;

            // Remove additional spaces
            _text.Remove(lastValidCharacterPosition + 1, removed);
            // Only characters of the current line are removed, since newlines stop the scan, so
            // the line length can be reduced by the same count.
            _currentLineLength -= removed;
        }

        internal void EnterNewIndentLevel()
        {
            _indentBuilder.NewIndentLevel();
        }

        internal void CloseIndentLevel()
        {
            _indentBuilder.CloseIndentLevel();
        }


        public bool LineBreakAlreadyAdded()
        {
            // Walks back over trailing whitespace; returns true at the first line-break character,
            // false at the first non-whitespace character or on an empty builder.
            for (int i = _text.Length - 1; i >= 0; i--)
            {
                char currentChar = _text[i];
                if (!char.IsWhiteSpace(currentChar))
                {
                    break;
                }

                if (Utils.IsNewLineCharacter(currentChar))
                {
                    return true;
                }
            }

            return false;
        }

        public void AppendCompleteText(String text, bool indent = false)
        {
            int position = 0;
            while (position < text.Length)
            {
                char ch = text[position];

                // Utils.NewLineLength recognises a line break and its length, so a multi-character
                // sequence is consumed at once and replaced by a single _newLine.
                int newlineLength = Utils.NewLineLength(text, position);
                if (newlineLength > 0)
                {
                    AppendNewLine(trimTrailingSpaces: true, forceNewLine: true);
                    position += newlineLength;

                    if (indent)
                    {
                        // With indent, each following line is indented and its leading whitespace
                        // is skipped. Line-break characters count as whitespace, so blank lines
                        // right after are consumed too. The skip never moves past the last
                        // character.
                        IndentForElement();

                        // eat whitespace at the beginning of a new line
                        if (position < text.Length)
                        {
                            ch = text[position];
                            for (; (char.IsWhiteSpace(ch)) && (position < text.Length - 1); position++, ch = text[position])
                            {
                            }
                        }
                    }
                }
                else
                {
                    Append(ch);
                    position++;
                }
            }
        }
    }
}
