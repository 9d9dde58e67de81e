using System;
using System.Linq;

namespace PHP.VisualStudio.Language
{
    /// <summary>
    /// Text change between original and a new source code text.
    /// </summary>
    internal class TextChange {

        #region Properties

        /// <summary>
        /// Index where to change text.
        /// </summary>
        public int Position { get; internal set; }

        /// <summary>
        /// Length of the part of text to replace.
        /// </summary>
        public int Length { get; internal set; }

        /// <summary>
        /// New text that will replace the text that was at given position.
        /// </summary>
        public string NewText { get; internal set; }

        #endregion

        #region Ctor

        /// <summary>
        /// Creates a change that replaces text from given position with given length with new text.
        /// </summary>
        /// <param name="position">The cut position.</param>
        /// <param name="length">Length of the text to replace.</param>
        /// <param name="newText">A text that will replace the text at given position with given length.</param>
        public TextChange(Int32 position, Int32 length, String newText)
        {
            // No validation is done. Negative values or null text are accepted here as given.
            this.NewText = newText;
            this.Length = length;
            this.Position = position;
        }

        /// <summary>
        /// end is exclusive. For example, FromBounds(3, 7, "x") replaces the 4 characters at
        /// indices 3 to 6. end must not be less than start.
        /// </summary>
        public static TextChange FromBounds(Int32 start, Int32 end, String newText)
        {
            return new TextChange(start, end - start, newText);
        }

        #endregion
    }
}
