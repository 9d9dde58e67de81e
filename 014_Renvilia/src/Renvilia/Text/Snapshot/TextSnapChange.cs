using System;
using Renvilia.PHP.Text;

namespace Renvilia.Text.Snapshot
{
    /// <summary>
    /// Replacement of the text in <see cref="Span"/> with <see cref="NewText"/>. An empty span is an
    /// insertion and an empty new text a deletion.
    /// </summary>
    public struct TextSnapChange
    {
        public Span Span { get; set; }

        public string NewText { get; set; }

        public TextSnapChange(Span span, string newText)
        {
            Span = span;
            NewText = newText;
        }

        public static TextSnapChange Create(int start, int length, string newText) => new TextSnapChange(new Span(start, length), newText);

        /// <summary>
        /// Creates the change of a line and column range in <paramref name="snapshot"/>. A line past
        /// the last one means the end of the text and a column past the end of its line means the
        /// end of that line, line break excluded; negative values mean the start.
        /// </summary>
        public static TextSnapChange CreateFromRange(ITextSnap snapshot, int startLine, int startCharacter, int endLine, int endCharacter, string newText)
        {
            if (snapshot == null)
            {
                throw new ArgumentNullException(nameof(snapshot));
            }

            var start = GetPosition(snapshot, startLine, startCharacter);
            var end = GetPosition(snapshot, endLine, endCharacter);

            if (end < start)
            {
                throw new ArgumentException("The range ends before it starts.");
            }

            return new TextSnapChange(Span.FromBounds(start, end), newText);
        }

        static int GetPosition(ITextSnap snapshot, int line, int character)
        {
            if (line < 0)
            {
                return 0;
            }

            if (line > snapshot.Count)
            {
                return snapshot.TextLength;
            }

            var lineText = snapshot.GetLineAsSpan(line);
            var lineStart = snapshot.GetLineSpan(line).Start;

            return lineStart + Math.Max(0, Math.Min(character, lineText.Length));
        }

        public override string ToString() => $"{Span}: \"{NewText}\"";
    }
}
