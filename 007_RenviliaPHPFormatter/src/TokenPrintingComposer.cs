/*
 * Passes to the underlying builder only the tokens that cover a selection, and records the source
 * span actually printed. While output is off, whitespace tokens are collected and any other token
 * discards them, so the run just before the first selected token can be printed with it. Output
 * starts at the first token whose start lies in the selection and stops after the first token that
 * reaches the selection end.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using Renvilia.PHP.Text;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Formatter.Helpers;
using Renvilia.PHP.Formatter.Settings;

namespace Renvilia.PHP.Formatter
{
    /// <summary>
    /// An output stream for building PHP source code.
    /// </summary>
    internal class TokenPrintingComposer : PrintingComposer, IFormattingComposer, Visitor.ITokenComposer
    {
        readonly Span _selection;
        /// <summary>
        /// _start and _end stay -1 until output starts and stops, so SourceCodeSpan is invalid
        /// until both are set.
        /// </summary>
        int _start = -1, _end = -1;
        bool _output = false;
        string _whitespace = string.Empty;
        Span _previous = Span.Invalid;

        public override Span SourceCodeSpan
        {
            get
            {
                if (_start < 0 || _start > _end)
                {
                    return Span.Invalid;
                }

                return Span.FromBounds(_start, _end);
            }
        }

        /// <summary>
        /// Pending whitespace counts toward the length even though it has not been appended yet.
        /// </summary>
        int IFormattingComposer.SourceCodeLength => _builder.Length + _whitespace.Length;

        public TokenPrintingComposer(Span selection) => _selection = selection;

        public override void ConsumeToken(Tokens token, string text, Span position)
        {
            if (position.IsValid)
            {
                if (!_output && _selection.Contains(position.Start))
                {
                    _output = true;
                    // If the selection begins at or before this token and a token was seen
                    // earlier, the span starts at the end of that token, which covers the
                    // whitespace between them.
                    _start = _previous.IsValid && _selection.Start <= position.Start ? _previous.End : position.Start;

                    if (_whitespace.Length != 0 && _selection.Start <= position.Start)
                    {
                        // Whitespace at the begining.
                        base.ConsumeToken(Tokens.T_WHITESPACE, _whitespace, Span.Invalid);
                        _whitespace = string.Empty;
                    }
                }

                if (_output && position.End >= _selection.End)
                {
                    _output = false;
                    _end = position.End;
                    // The last token is appended here because _output has just been cleared; it
                    // then reaches the else branch below, which collects or drops it as
                    // whitespace.
                    base.ConsumeToken(token, text, position);
                }

                _previous = position;
            }

            // Tokens with invalid positions pass through while output is on, and otherwise collect
            // or clear the pending whitespace.
            if (_output)
            {
                base.ConsumeToken(token, text, position);
            }
            else
            {
                // Concatenate any whitespace we find before our location.
                if (token == Tokens.T_WHITESPACE)
                {
                    _whitespace += text;
                }
                else
                {
                    _whitespace = string.Empty;
                }
            }
        }
    }
}
