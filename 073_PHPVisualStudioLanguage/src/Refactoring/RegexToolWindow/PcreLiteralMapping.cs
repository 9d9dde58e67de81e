using System;
using Microsoft.VisualStudio.Text;
using System.Text;
using System.Diagnostics;
using PHP.VisualStudio.Language.Classify;

namespace PHP.VisualStudio.Language.Refactoring.RegexToolWindow
{
    /// <summary>
    /// Binds a PHP string literal in an editor buffer to its unescaped value, so edits to the value
    /// can be written back as source text.
    /// </summary>
    internal class PcreLiteralMapping : IDisposable
    {
        /// <summary>
        /// String quote. <c>'\''</c> or <c>'"'</c> in case of single/double quoted string, <c>0</c> for a hereodoc.
        /// </summary>
        char Quote;

        /// <summary>
        /// Optional heredoc label, in case of a heredoc string literal or a heredoc text.
        /// </summary>
        string HeredocLabel;

        /// <summary>
        /// Buffer containing the literal.
        /// Can be <c>null</c> reference in case the reference is lost.
        /// </summary>
        ITrackingSpan TrackingSpan { get; set; }
        ITextBuffer TextBuffer => TrackingSpan?.TextBuffer;
        public event EventHandler SourceChanged;

        /// <summary>
        /// Unescapes the literal body between start and end; escapes like \n, \t or digit sequences
        /// are dropped rather than decoded, since they have no single-char form here.
        /// </summary>
        private static void ParseStringLiteral(string literal, out char quote, out string heredocLabel, out string value)
        {
            int start, end;

            PcreToken.ParseLiteral(literal, out quote, out heredocLabel, out start, out end);

            Debug.Assert(heredocLabel == null, "heredoc not supported yet");

            // extract the value
            var result = new StringBuilder(literal.Length);
            while (start < end)
            {
                // Only double-quoted strings drop these escapes; other bodies go straight to
                // ConsumeChar.
                if (literal[start] == '\\' && start + 1 < end && quote == '"')   // escape sequence in consumed "double-quoted" string
                {
                    if ("rnfvtexu".IndexOf(literal[start + 1]) >= 0 || char.IsNumber(literal[start + 1]))
                    {
                        start += 2;
                        continue;
                    }
                }

                // ConsumeChar may advance start past an escape; the start++ that follows moves
                // onto the next char.
                result.Append(PcreToken.ConsumeChar(literal, ref start, quote));

                start++;
            }

            value = result.ToString();
        }

        /// <summary>
        /// Generate source code which has <paramref name="text"/> as its value.
        /// </summary>
        /// <param name="text"></param>
        /// <returns></returns>
        private string CreateLiteral(string text)
        {
            // Non-heredoc values are always written back single-quoted, whatever the original
            // quote was, so the single quote and a backslash before a backslash, a quote or the
            // end need escaping; other backslashes are kept as written.
            if (HeredocLabel == null)
            {
                // escape such backslashes and the quote
                var escapedtext = System.Text.RegularExpressions.Regex.Replace(text, @"\\(?=[\\']|\z)", @"\\").Replace("'", "\\'");
                return "'" + escapedtext + "'";
            }
            else
            {
                // build the heredoc/nowdoc
                var newline = GetNewLineString();
                // The stored label may still carry the <<< prefix, quotes or line breaks; trimming
                // leaves the bare name, which is then re-emitted as a nowdoc.
                var label = HeredocLabel.Trim('<', '\'', '"', '\n', '\r', '\t');
                return "<<<'" + label + "'" + newline + text + newline + label;
            }
        }
        
        /// <summary>
        /// Gets a new line text matching the text span.
        /// </summary>
        /// <returns>New line text.</returns>
        private string GetNewLineString()
        {
            // A buffer with a single line has no line break to copy, so it falls back to CRLF.
            if (this.TextBuffer != null)
            {
                var snapshot = this.TextBuffer.CurrentSnapshot;
                if (snapshot.LineCount > 1)
                {
                    // use the first line break in the text buffer (assumption)
                    string newline = snapshot.GetLineFromLineNumber(0).GetLineBreakText();
                    if (!string.IsNullOrEmpty(newline))
                        return newline;
                }
            }

            // default to windows style (assumption)
            return "\r\n";
        }

        PcreLiteralMapping(ITrackingSpan span)
        {
            TrackingSpan = span ?? throw new ArgumentNullException(nameof(span));

            // The handler must be removed in Dispose or when the span collapses, or the buffer
            // keeps this mapping alive.
            TextBuffer.Changed += TextBuffer_Changed;
        }

        private void TextBuffer_Changed(object sender, TextContentChangedEventArgs e)
        {
            // Ignores the change raised by our own Replace in the Text setter.
            if (_changing) return;

            // check if the span still points to a valid text
            if (TrackingSpan != null && TrackingSpan.GetSpan(e.AfterVersion).IsEmpty)
            {
                TextBuffer.Changed -= TextBuffer_Changed;
                TrackingSpan = null;
            }

            SourceChanged?.Invoke(this, EventArgs.Empty);
        }

        public static PcreLiteralMapping Create(ITrackingSpan span)
        {
            if (span == null)
            {
                throw new ArgumentNullException(nameof(span));
            }

            char quote;
            string heredocLabel;
            string value;
            // Parsed once up front to capture the quote and heredoc label that CreateLiteral needs
            // on the first write.
            ParseStringLiteral(span.GetText(span.TextBuffer.CurrentSnapshot), out quote, out heredocLabel, out value);

            return new PcreLiteralMapping(span)
            {
                HeredocLabel = heredocLabel,
                Quote = quote,
            };
        }

        public void Dispose()
        {
            if (TextBuffer != null)
            {
                TextBuffer.Changed -= TextBuffer_Changed;
            }

            SourceChanged = null;
        }

        /// <summary>
        /// Gets or sets string value represented by the literal.
        /// </summary>
        public string Text
        {
            get
            {
                if (TrackingSpan != null)
                {
                    string value;
                    // Rereading also refreshes Quote and HeredocLabel, because the user may have
                    // edited the literal in the editor.
                    ParseStringLiteral(TrackingSpan.GetText(TrackingSpan.TextBuffer.CurrentSnapshot), out Quote, out HeredocLabel, out value);
                    return value;
                }
                else
                {
                    return null;
                }
            }
            set
            {
                if (value == null)
                {
                    throw new ArgumentNullException(nameof(value));
                }

                if (TrackingSpan == null)
                {
                    return;
                }

                // Shrinks the replaced span to the differing middle so that the caret, undo and
                // other tracking spans see the smallest edit. For example, 'ab' to 'axb' trims the
                // leading 'a and the trailing b', inserting only x.
                Span s = TrackingSpan.GetSpan(this.TextBuffer.CurrentSnapshot).Span;

                var newLiteral = CreateLiteral(value).AsSpan();
                var oldLiteral = TextBuffer.CurrentSnapshot.GetText(s).AsSpan();

                while (newLiteral.Length != 0 && oldLiteral.Length != 0 && s.Length != 0)
                {
                    if (newLiteral[0] == oldLiteral[0])
                    {
                        s = new Span(s.Start + 1, s.Length - 1);
                        newLiteral = newLiteral.Slice(1);
                        oldLiteral = oldLiteral.Slice(1);
                        continue;
                    }
                    else if (newLiteral[newLiteral.Length - 1] == oldLiteral[oldLiteral.Length - 1])
                    {
                        s = new Span(s.Start, s.Length - 1);
                        newLiteral = newLiteral.Slice(0, newLiteral.Length - 1);
                        oldLiteral = oldLiteral.Slice(0, oldLiteral.Length - 1);
                        continue;
                    }
                    else
                    {
                        break;
                    }
                }

                // Nothing left to insert or remove: the source already holds this value, so no
                // buffer change is raised.
                if (newLiteral.Length == 0 && s.Length == 0) return;

                // Set around Replace so TextBuffer_Changed does not echo our own edit back as
                // SourceChanged.
                _changing = true;
                try
                {
                    TextBuffer.Replace(s, newLiteral.ToString());
                }
                finally
                {
                    _changing = false;
                }
            }
        }
        bool _changing;

        /// <summary>
        /// Gets path of the file where the regex is defined, if any.
        /// </summary>
        public string FilePath
        {
            get
            {
                ITextBuffer b = this.TextBuffer;
                if (b != null)
                {
                    b = b.GetDiskBuffer();
                }
                if (b != null)
                {
                    // Any failure resolving the path is treated as having no file.
                    try { return b.GetFilePath(); } catch { }
                }
                return null;
            }
        }

        /// <summary>
        /// Gets line number where the literal is located.
        /// </summary>
        public int Line
        {
            get
            {
                var ts = TrackingSpan;
                if (ts != null)
                {
                    var snapshot = ts.TextBuffer.CurrentSnapshot;
                    var start = ts.GetStartPoint(snapshot);
                    // The result is zero-based, and -1 means the literal is no longer tracked.
                    return snapshot.GetLineNumberFromPosition(start.Position);
                }

                return -1;
            }
        }
    }
}
