namespace Renvilia.PHP.Text
{
    /// <summary>
    /// The positions of the line breaks in a text.
    /// </summary>
    public interface ILineBreaks
    {
        /// <summary>
        /// Number of line breaks; the text has one line more.
        /// </summary>
        int Count { get; }

        /// <summary>
        /// Length of the whole text.
        /// </summary>
        int TextLength { get; }

        /// <summary>
        /// Offset right after the line break with given index, that is, the start of line <c>index + 1</c>.
        /// </summary>
        int EndOfLineBreak(int index);

        /// <summary>
        /// Gets the zero-based line that contains <paramref name="position"/>. The end of the text
        /// counts as being on the last line; a position outside the text gives <c>false</c>.
        /// </summary>
        bool TryGetLineAtPosition(int position, out int line);
    }
}
