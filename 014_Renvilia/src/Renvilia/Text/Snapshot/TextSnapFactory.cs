namespace Renvilia.Text.Snapshot
{
    /// <summary>
    /// Creates snapshots over a text.
    /// </summary>
    public static class TextSnapFactory
    {
        /// <summary>
        /// Creates the first snapshot of a text; edits make newer snapshots linked to it.
        /// </summary>
        /// <param name="owner">The owner of the text, or <c>null</c>.</param>
        /// <param name="text">The text; <c>null</c> counts as empty.</param>
        /// <param name="version">The version number of the snapshot.</param>
        public static ITextSnap CreateTextSnapshot(ITextSnapOwner owner, string text, int version = 0)
            => new TextSnap(owner, text, version, readOnly: false, lazyLineBreaks: false);

        public static ITextSnap CreateTextSnapshot(ITextSnapOwner owner, string text, uint version)
            => CreateTextSnapshot(owner, text, checked((int)version));

        /// <summary>
        /// Creates a snapshot that cannot be edited: <see cref="ITextSnap.CreateNext"/> throws.
        /// </summary>
        /// <param name="owner">The owner of the text, or <c>null</c>.</param>
        /// <param name="text">The text; <c>null</c> counts as empty.</param>
        /// <param name="lazyLineBreaks">Whether the line breaks are found on first use instead of now.</param>
        public static ITextSnap CreateReadOnlyTextSnapshot(ITextSnapOwner owner, string text, bool lazyLineBreaks)
            => new TextSnap(owner, text, 0, readOnly: true, lazyLineBreaks: lazyLineBreaks);
    }
}
