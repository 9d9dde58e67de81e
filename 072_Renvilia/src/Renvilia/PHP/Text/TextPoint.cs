namespace Renvilia.PHP.Text
{
    /// <summary>
    /// A position in a text together with its zero-based line and column.
    /// </summary>
    public readonly partial struct TextPoint
    {
        /// <summary>
        /// Offset in the text.
        /// </summary>
        public int Position { get; }

        /// <summary>
        /// Zero-based line.
        /// </summary>
        public int Line { get; }

        /// <summary>
        /// Zero-based column.
        /// </summary>
        public int Column { get; }

        public TextPoint(ILineBreaks lines, int position)
        {
            Position = position;
            lines.GetLineColumnFromPosition(position, out var line, out var column);
            Line = line;
            Column = column;
        }
    }
}
