/*
 * Extension helpers that move spans and positions between snapshots of one buffer, and between a
 * projection's source and content. The span mappers apply the position-level TryMapFromSource and
 * TryMapToSource to both ends, and tracking relies on the two snapshots sharing an owner.
 */
using System;
using Renvilia.LanguageServer.Utils;
using Renvilia.PHP.Text;
using Renvilia.Text.Snapshot;
using Renvilia.Text.Tracking;

namespace Renvilia.PHP.LSP.Text
{
    internal static class TrackingExtensions
    {
        /// <summary>
        /// Gets the current snapshot of the snapshot's owner, if there is a newer version.
        /// </summary>
        public static ITextSnap GetLatestSnapshot(this ITextSnap snapshot)
        {
            // A snapshot with no following version is already the latest, and a null snapshot is
            // returned as is.
            if (snapshot == null || snapshot.Version.Next == null)
            {
                return snapshot;
            }

            // With no owner to ask, the snapshot itself is returned even when newer versions
            // exist.
            if (snapshot.Owner != null)
            {
                return snapshot.Owner.CurrentSnapshot;
            }

            return snapshot;
        }

        public static bool TryMapFromSource(this ITextProjection projection, Span span, out Span mapped)
        {
            if (span.IsValid &&
                projection.TryMapFromSource(span.Start, out var start) &&
                projection.TryMapFromSource(span.End, out var end))
            {
                // Reversed ends are swapped, so a valid span comes back whenever both ends map.
                mapped = start <= end
                    ? Span.FromBounds(start, end)
                    : Span.FromBounds(end, start);

                return true;
            }

            mapped = Span.Invalid;
            return false;
        }

        public static bool TryMapToSource(this ITextProjection projection, Span targetSpan, out Span sourceSpan, bool backward = false)
        {
            // Unlike the source-to-content direction, reversed ends fail here and yield
            // Span.Invalid.
            if (targetSpan.IsValid &&
                projection.TryMapToSource(targetSpan.Start, out var start, backward) &&
                projection.TryMapToSource(targetSpan.End, out var end, backward) &&
                start <= end)
            {
                sourceSpan = Span.FromBounds(start, end);
                return true;
            }

            sourceSpan = Span.Invalid;
            return false;
        }

        /// <summary>
        /// Tracks the span from one snapshot to another snapshot of the same buffer.
        /// </summary>
        public static Span TrackSpan(this Span span, ITextSnap from, ITextSnap to, bool startInclusive = true, bool endInclusive = false)
        {
            // Invalid spans, null snapshots and the same snapshot on both sides return the span
            // unchanged.
            if (span.IsValid && from != null && to != null && from != to)
            {
                // Tracking follows one buffer's version chain, so snapshots with different owners
                // throw.
                if (from.Owner != to.Owner)
                {
                    throw new InvalidOperationException("Snapshot from different buffers");
                }

                span = TextSnapSpanOperations.TrackSpan(TextSnapOperations.CreateTrackingSpan(from.Version, span), to.Version, startInclusive, endInclusive);
            }

            return span;
        }

        /// <summary>
        /// Tracks the position from one snapshot to another snapshot of the same buffer.
        /// </summary>
        public static int TrackPosition(this int position, ITextSnap from, ITextSnap to, bool startInclusive = true, bool endInclusive = false)
        {
            // Unlike TrackSpan, the position is not checked for validity before tracking.
            if (from != null && to != null && from != to)
            {
                if (from.Owner != to.Owner)
                {
                    throw new InvalidOperationException("Snapshot from different buffers");
                }

                position = TextSnapSpanOperations.TrackPosition(TextSnapOperations.CreateTrackingPosition(from.Version, position), to.Version, startInclusive, endInclusive);
            }

            return position;
        }
    }
}
