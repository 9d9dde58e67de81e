using System;
using System.Collections.Generic;
using Renvilia.PHP.Text;
using Renvilia.Text.Tracking;

namespace Renvilia.Text.Snapshot
{
    public static class TextSnapOperations
    {
        /// <summary>
        /// Applies one change and returns the new snapshot with the version number <paramref name="version"/>.
        /// </summary>
        public static ITextSnap WithEdit(this ITextSnap snapshot, TextSnapChange change, int version)
            => WithEdit(snapshot, new[] { change }, version);

        /// <summary>
        /// Applies changes whose spans are all relative to <paramref name="snapshot"/> and returns the
        /// new snapshot with the version number <paramref name="version"/>.
        /// </summary>
        public static ITextSnap WithEdit(this ITextSnap snapshot, IReadOnlyList<TextSnapChange> changes, int version = -1)
        {
            if (snapshot == null)
            {
                throw new ArgumentNullException(nameof(snapshot));
            }

            return snapshot.CreateNext(changes, version);
        }

        /// <summary>
        /// Gets the text of the zero-based <paramref name="line"/> without its line break.
        /// </summary>
        public static ReadOnlySpan<char> GetLineAsSpan(this ITextSnap snapshot, int line)
        {
            var text = snapshot.GetTextAsSpan(snapshot.GetLineSpan(line));

            // the line break is \r\n, \n or \r
            if (text.Length != 0 && text[text.Length - 1] == '\n') text = text.Slice(0, text.Length - 1);
            if (text.Length != 0 && text[text.Length - 1] == '\r') text = text.Slice(0, text.Length - 1);

            return text;
        }

        public static ITextSnapSpan CreateTrackingSpan(this ITextSnapVersion version, Span span) => new TextSpanSpan(version, span);

        public static ITextSnapSpan CreateTrackingSpan(this ITextSnap snapshot, Span span) => new TextSpanSpan(snapshot.Version, span);

        /// <summary>
        /// A tracked position is an empty tracked span at <paramref name="position"/>.
        /// </summary>
        public static ITextSnapSpan CreateTrackingPosition(this ITextSnapVersion version, int position) => new TextSpanSpan(version, new Span(position, 0));

        public static ITextSnapSpan CreateTrackingPosition(this ITextSnap snapshot, int position) => new TextSpanSpan(snapshot.Version, new Span(position, 0));
    }
}
