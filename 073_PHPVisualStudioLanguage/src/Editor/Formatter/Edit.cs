/*
 * An immutable text replacement holding a span of the buffer and the string that goes there, with
 * an operator that moves an edit by a fixed offset.
 */
using Renvilia.PHP.Text;
using System;

namespace PHP.VisualStudio.Language.Editor.Formatter
{
    [System.Diagnostics.DebuggerDisplay("[{Start}..{End}] {Text}")]
    public struct Edit
    {
        #region Fields and Properties

        public readonly Span Span;
        public readonly string Text;

        public int Start { get { return this.Span.Start; } }
        public int Length { get { return this.Span.Length; } }
        public int End { get { return this.Span.End; } }

        #endregion

        #region Constructors/Destructors

        public Edit(Span span, string text)
        {
            // A null text is checked here, before either field is set.
            ExceptionUtils.ThrowIfNull(text);
            this.Span = span;
            this.Text = text;
        }

        public Edit(int start, int length, string text) : this(new Span(start, length), text) { }

        internal Edit(TextChange change) : this(change.Position, change.Length, change.NewText) { }

        /// <summary>
        /// Only the position moves, while length and text stay the same: Edit(5, 3, "x") + 10
        /// starts at 15, still with length 3 and text "x".
        /// </summary>
        public static Edit operator +(Edit edit, int offset)
        {
            return new Edit(edit.Start + offset, edit.Length, edit.Text);
        }

        #endregion
    }
}
