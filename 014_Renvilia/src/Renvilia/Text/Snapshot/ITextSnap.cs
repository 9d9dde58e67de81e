using System;
using System.Collections.Generic;
using Renvilia.PHP.Text;

namespace Renvilia.Text.Snapshot
{
    /// <summary>
    /// An immutable text at one version, with its line breaks.
    /// </summary>
    public interface ITextSnap : ILineBreaks
    {
        /// <summary>
        /// The owner whose text this is, or <c>null</c> for a standalone text.
        /// </summary>
        ITextSnapOwner Owner { get; }

        ITextSnapVersion Version { get; }

        ILineBreaks LineBreaks { get; }

        string GetText();

        string GetText(Span span);

        ReadOnlySpan<char> GetTextAsSpan();

        ReadOnlySpan<char> GetTextAsSpan(Span span);

        /// <summary>
        /// Applies <paramref name="changes"/>, all relative to this text, and returns the new
        /// snapshot, which becomes this version's <see cref="ITextSnapVersion.Next"/>.
        /// </summary>
        ITextSnap CreateNext(IReadOnlyList<TextSnapChange> changes, int newVersionNumber);
    }
}
