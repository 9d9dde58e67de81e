using Renvilia.LanguageServer.Protocol;
using Renvilia.LanguageServer.Utils;
using Renvilia.PHP.LanguageServer.Utils;
using Renvilia.PHP.Text;
using Renvilia.Text.Snapshot;
using Renvilia.Text.Tracking;
using Range = Renvilia.LanguageServer.Protocol.Range;

namespace Renvilia.PHP.LSP.Text
{
    internal static class TextProjectionExtensions
    {
        /// <summary>
        /// A null mapping means source and content are the same text, so positions map one to one.
        /// </summary>
        public static bool IsIdentity(this ITextProjection projection) => projection.ProjectionMapping == null;

        /// <summary>
        /// Gets a <see cref="ITextSnap"/> of a source document.
        /// </summary>
        /// <param name="projection"></param>
        /// <param name="sourceSnapshot"></param>
        /// <returns></returns>
        public static bool HasSourceSnapshot(this ITextProjection projection, out ITextSnap sourceSnapshot)
            => (sourceSnapshot = projection.SourceSnapshot as ITextSnap) != null;

        /// <summary>
        /// Returns the first artifact whose inner span holds the position; backward also accepts a
        /// position exactly at the inner end.
        /// </summary>
        public static bool TryMapFromSource(this ITextProjection projection, int sourcePos, out int targetPos, bool backward = false)
        {
            if (projection.IsIdentity())
            {
                targetPos = sourcePos;
                return true;
            }

            var mapping = projection.ProjectionMapping;

            for (int i = 0; i < mapping.Count; i++)
            {
                var artifact = mapping[i];

                if (!artifact.innerSourceSpan.Contains(sourcePos))
                {
                    if (!backward) continue;
                    if (artifact.innerSourceSpan.End != sourcePos) continue;
                }

                // Offset is kept: inner 10..20 at target 100 maps source 13 to 103.
                targetPos = artifact.innerTargetPosition + (sourcePos - artifact.innerSourceSpan.Start);
                return true;
            }

            targetPos = -1;
            return false;
        }

        /// <summary>
        /// Maps given position from source to content,
        /// </summary>
        /// <param name="projection"></param>
        /// <param name="sourcePos"></param>
        /// <param name="targetPos"></param>
        /// <returns></returns>
        /// <remarks>
        /// If the source position is outside the inner content,
        /// it is mapped to the closest position inside the content.
        /// </remarks>
        public static bool MapFromSourceToClosestContentPoint(this ITextProjection projection, int sourcePos, out int targetPos)
        {
            if (projection.IsIdentity())
            {
                targetPos = sourcePos;
                return true;
            }

            var mapping = projection.ProjectionMapping;
            int min = int.MaxValue;
            targetPos = -1;

            for (int i = 0; i < mapping.Count; i++)
            {
                var artifact = mapping[i];

                // Both ends are inclusive here, unlike Contains, so a position right at an inner
                // end maps directly.
                if (sourcePos >= artifact.innerSourceSpan.Start && sourcePos <= artifact.innerSourceSpan.End)
                {
                    targetPos = artifact.innerTargetPosition + (sourcePos - artifact.innerSourceSpan.Start);
                    return true;
                }

                // distance to end:
                var distance = sourcePos - artifact.innerSourceSpan.End;
                if (distance > 0 && distance < min)
                {
                    min = distance;
                    targetPos = artifact.innerTargetPosition + artifact.innerSourceSpan.Length;
                }

                // distance to start:
                distance = artifact.innerSourceSpan.Start - sourcePos;
                if (distance > 0 && distance < min)
                {
                    min = distance;
                    targetPos = artifact.innerTargetPosition;
                }
            }

            // Fails only when no artifact was found, for example an empty mapping.
            return targetPos >= 0;
        }

        public static bool TryMapToSource(this ITextProjection projection, int targetPos, out int sourcePos, bool backward = false)
        {
            if (projection.IsIdentity())
            {
                sourcePos = targetPos;
                return true;
            }

            var mapping = projection.ProjectionMapping;

            for (int i = 0; i < mapping.Count; i++)
            {
                var artifact = mapping[i];
                // The target span has the inner source length because content is copied one to
                // one.
                var targetSpan = new Span(artifact.innerTargetPosition, artifact.innerSourceSpan.Length);
                var delta = targetPos - targetSpan.Start;

                // Forward includes the start and excludes the end of a region, so a position on
                // the end only maps with backward set, which includes both ends.
                if (backward ? delta >= 0 && delta <= targetSpan.Length : delta >= 0 && delta < targetSpan.Length)
                {
                    sourcePos = artifact.innerSourceSpan.Start + (targetPos - targetSpan.Start);
                    return true;
                }
            }

            sourcePos = -1;
            return false;
        }

        public static bool TryMapToSource(this ITextProjection projection, Position position, out int sourcePos, bool backward = false)
            => TryMapToSource(projection, position.GetPos(projection.ContentSnapshot), out sourcePos, backward);

        /// <summary>
        /// Gets the <paramref name="targetSpan"/> mapped to the source location.
        /// </summary>
        public static Range MapToSourceDocumentRange(this ITextProjection projection, Span targetSpan, bool backward = false)
        {
            // A negative start is rejected, so a failed map gives a default Range.
            if (projection.TryMapToSource(targetSpan, out var sourceSpan, backward) && sourceSpan.IsValid && sourceSpan.Start >= 0)
            {
                ILineBreaks sourceSnap = projection.SourceSnapshot;

                // track the position to the latest snapshot:
                if (sourceSnap is ITextSnap snap)
                {
                    var latestSnap = snap.GetLatestSnapshot();
                    // Mapped spans refer to the projected snapshot; tracking moves them to the
                    // latest edit before converting to lines.
                    sourceSpan = sourceSpan.TrackSpan(snap, latestSnap);
                    sourceSnap = latestSnap;
                }

                return sourceSpan.ToRange(sourceSnap);
            }

            return default;
        }

        /// <summary>
        /// Gets a span in the content document that is the closest related
        /// to given location in the current source document.
        /// </summary>
        /// <param name="projection"></param>
        /// <param name="targetSpan"></param>
        /// <returns></returns>
        /// <remarks>
        /// Assumes given <paramref name="targetSpan"/> is tracking the latest source snapshot.
        /// </remarks>
        public static Span MapFromSourceDocument(this ITextProjection projection, Span targetSpan)
        {
            if (targetSpan.IsValid)
            {
                if (projection.SourceSnapshot is ITextSnap sourceSnap)
                {
                    // track the span back to the projected source snapshot
                    var latest = sourceSnap.GetLatestSnapshot();
                    // Opposite direction: the input refers to the latest snapshot and must be
                    // moved back to the one the projection was built from.
                    targetSpan = targetSpan.TrackSpan(latest, sourceSnap);
                }

                // map to the content
                if (projection.TryMapFromSource(targetSpan, out var mapped) && mapped.IsValid && mapped.Start >= 0)
                {
                    return mapped;
                }

                // map the closes points
                if (targetSpan.IsValid &&
                    projection.MapFromSourceToClosestContentPoint(targetSpan.Start, out var start) &&
                    projection.MapFromSourceToClosestContentPoint(targetSpan.End, out var end) &&
                    start <= end)
                {
                    return Span.FromBounds(start, end);
                }
            }

            // invalid
            return Span.Invalid;
        }

        /// <summary>
        /// Gets the <paramref name="position"/> mapped to the source location.
        /// </summary>
        /// <remarks>
        /// This assumes that the location is only "1" step from the original source.
        /// This ignores further tracking of the location present in the cached nodes.
        /// </remarks>
        public static Position MapToSourceDocumentPosition(this ITextProjection projection, int position, bool backward = false)
        {
            if (projection.TryMapToSource(position, out var sourcePosition, backward))
            {
                ILineBreaks sourceSnap = projection.SourceSnapshot;

                // track the position to the latest snapshot:
                if (sourceSnap is ITextSnap snap)
                {
                    var latestSnap = snap.GetLatestSnapshot();
                    // Both inclusive flags are set so a position at an edit boundary follows the
                    // inserted text.
                    sourcePosition = sourcePosition.TrackPosition(snap, latestSnap, true, true);
                    sourceSnap = latestSnap;
                }

                return sourcePosition.ToPosition(sourceSnap);
            }

            return default;
        }
    }
}
