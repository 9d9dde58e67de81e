namespace Renvilia.Text.Snippets
{
    /// <summary>
    /// One part of a snippet.
    /// </summary>
    public readonly struct SnippetSegment
    {
        public enum SegmenType
        {
            /// <summary>Literal text, in <see cref="Value"/>.</summary>
            Text,

            /// <summary>A cursor stop; <see cref="Value"/> is its number, "0" being the final one.</summary>
            TabStop,

            /// <summary>A numbered stop with default text, in <see cref="Value"/>.</summary>
            Placeholder,

            /// <summary>A variable such as <c>TM_SELECTED_TEXT</c>; <see cref="Value"/> is its name.</summary>
            Variable,
        }

        public SegmenType Type { get; }

        public string Value { get; }

        /// <summary>
        /// Number of a tab stop or placeholder.
        /// </summary>
        internal int Index { get; }

        SnippetSegment(SegmenType type, string value, int index)
        {
            Type = type;
            Value = value;
            Index = index;
        }

        internal static SnippetSegment Text(string text) => new SnippetSegment(SegmenType.Text, text, 0);

        internal static SnippetSegment TabStop(int index) => new SnippetSegment(SegmenType.TabStop, index.ToString(System.Globalization.CultureInfo.InvariantCulture), index);

        internal static SnippetSegment Placeholder(int index, string text) => new SnippetSegment(SegmenType.Placeholder, text, index);

        internal static SnippetSegment Variable(string name) => new SnippetSegment(SegmenType.Variable, name, 0);
    }
}
