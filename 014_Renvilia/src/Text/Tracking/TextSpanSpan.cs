/*
 * Pairs a snapshot version with a span, checking at construction that the span is non-negative
 * and, for a full snapshot, ends within its text.
 */
using System;
using Renvilia.PHP.Text;
using Renvilia.Text.Snapshot;

namespace Renvilia.Text.Tracking
{
    internal class TextSpanSpan : ITextSnapSpan
    {
        public ITextSnapVersion SnapshotVersion { get; }
        public Span Span { get; }

        public TextSpanSpan(ITextSnapVersion snapshot, Span span)
        {
            this.SnapshotVersion = snapshot ?? throw new ArgumentNullException(nameof(snapshot));
            this.Span = span;

            if (span.Start < 0 || span.Length < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(span));
            }

            // Only an ITextSnap exposes a length, so other versions skip this bound; a span ending
            // at 12 on a 10-character snapshot throws.
            if (snapshot is ITextSnap snap && span.End > snap.TextLength)
            {
                throw new ArgumentOutOfRangeException(nameof(span));
            }
        }
    }
}
