using System;
using Renvilia.LanguageServer.Protocol;
using Renvilia.PHP.LSP.Text;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;
using Renvilia.Text.Snapshot;
using Renvilia.Text.Tracking;
using Renvilia.LanguageServer.Utils;
using Range = Renvilia.LanguageServer.Protocol.Range;

namespace Renvilia.PHP.LanguageServer.Text;

/// <summary>
/// A helper structure to project positions and spans from and to <see cref="ITextProjection.SourceSnapshot"/>.
/// </summary>
internal struct TextMapping
{
    private ITextProjection Projection { get; }

    public TextMapping(ITextProjection projection)
    {
        if (projection == null)
            throw new ArgumentNullException(nameof(projection));

        Projection = projection;
    }

    /// <summary>
    /// Maps position from source snapshot to projection snapshot and calculates its offset. 
    /// </summary>
    /// <param name="sourcePosition">The Position instance in the source snapshot (latest by default).</param>
    /// <param name="context">The projection snapshot matching content ouput (latest by default).</param>
    /// <param name="anchoring">Anchoring strategy to apply if mapping to content snapshot has partial projection.</param>
    /// <returns>The Position instance in the projection snapshot. May be -1 when there is no projection possible.</returns>
    /// <exception cref="ArgumentOutOfRangeException">Always assume the argument is a projection within the projection snapshot (same for the result).</exception>
    public int MapFromSource(Position sourcePosition, SnapshotContext context = SnapshotContext.LatestSnapshot, bool anchoring = false)
    {
        // convert position from Position to index to source positions
        var onTextBuffer = Projection.HasSourceSnapshot(out var textBuffer) ? textBuffer.GetLatestSnapshot() : Projection.SourceSnapshot;
        // The position is read against the latest source snapshot when the projection has a text
        // buffer, else against its own source snapshot.
        var sourcePos = sourcePosition.GetPos(onTextBuffer);

        // An identity projection needs no mapping when the latest snapshot is wanted.
        if (Projection.IsIdentity() && context == SnapshotContext.LatestSnapshot)
        {
            // can just convert source position to result position: we have no mapping to do between the Projection and the result
            return sourcePos;
        }

        // track the source position from the Projection snapshot to the latest Projection snapshot 
        // note that if the Projection snapshot IS the latest snapshot, no tracking will be done. 
        if (!ReferenceEquals(onTextBuffer, textBuffer))       // latest on current (not following the edits on the projection)
        {
            if (onTextBuffer is ITextSnap onSnap)
                sourcePos = onSnap.CreateTrackingPosition(sourcePos)
                    .TrackPosition(textBuffer.Version, true, false);
        }

        // map to the result snapshot, may not map in cases where partial projection is created
        // return the index of the returned position if it mapped to the result snapshot.
        if (Projection.TryMapFromSource(sourcePos, out var mappedTo, anchoring))
        {
            // After mapping, the content position is tracked to the latest content snapshot; for
            // other contexts it stays in the projection's snapshot.
            if (context == SnapshotContext.LatestSnapshot)
            {
                // track the position to the latest snapshot if requested
                if (Projection.ContentSnapshot is ITextSnap snapshot)
                    mappedTo = snapshot.CreateTrackingPosition(mappedTo).TrackPosition(snapshot.GetLatestSnapshot().Version, true, false);
            }
        }

        // If mapping fails, mappedTo is whatever TryMapFromSource set it to; callers treat a
        // negative value as not mapped.
        return mappedTo;
    }

    /// <summary>
    /// Maps position from source snapshot to projection snapshot and calculates its offset. 
    /// </summary>
    /// <param name="sourcePosition">The Position instance in the source snapshot (latest by default).</param>
    /// <param name="result">The position instance in the projection snapshot. -1 if it did not project.</param>
    /// <param name="context">The projection snapshot matching content ouput (latest by default).</param>
    /// <param name="anchoring">Anchoring strategy to apply if mapping to content snapshot has partial projection.</param>
    /// <returns>Whether the position was mapped within projection buffer.</returns>
    public bool TryMapFromSource(Position sourcePosition, out int result, SnapshotContext context = SnapshotContext.LatestSnapshot, bool anchoring = false)
    {
        result = MapFromSource(sourcePosition, context, anchoring);
        return result >= 0;
    }

    /// <summary>
    /// Maps position from projection snapshot to source snapshot.
    /// </summary>
    /// <param name="offset">the position in projection snapshot.</param>
    /// <returns>the position in source snapshot. May return invalid position if it did not project.</returns>
    public Position MapToSourcePosition(int offset)
    {
        // Positions that land outside the source text length are treated as not mapped and give
        // the default Position.
        if (Projection.TryMapToSource(offset, out var position) && position >= 0 && position <= Projection.SourceSnapshot.TextLength)
        {
            // projected to source buffer successfully:
            // ensure it is the latest snapshot and convert to Position.

            var latestSnapshot = Projection.SourceSnapshot;

            // track if latest snapshot
            if (Projection.HasSourceSnapshot(out var txtsnap))
            {
                var latest = txtsnap.GetLatestSnapshot();
                position = txtsnap.CreateTrackingPosition(position)
                    .TrackPosition(latest.Version, true, false);

                latestSnapshot = latest;
            }

            // produce the range            
            return position.ToPosition(latestSnapshot);
        }

        return default;
    }

    /// <summary>
    /// Maps span from source snapshot to projection snapshot and calculates its offset. 
    /// </summary>
    /// <param name="span">the span in projection snapshot.</param>
    /// <param name="anchorStart">whether it is "exact" end of an anchoring artifact.</param>
    /// <param name="anchorEnd">whether it is "exact" end of an anchoring artifact.</param>
    /// <returns>the span in source snapshot. May return invalid range if it did not project.</returns>
    public Range MapToSourceRange(Span span, bool anchorStart = false, bool anchorEnd = false)
    {
        if (Projection.TryMapToSource(span, out var range, anchorStart)
            && range.Start >= 0 && range.End <= Projection.SourceSnapshot.TextLength)
        {
            // projected to source buffer successfully:
            // ensure it is the latest snapshot and convert to Position.

            var latestSnapshot = Projection.SourceSnapshot;

            // track if latest snapshot
            if (Projection.HasSourceSnapshot(out var txtsnap))
            {
                var latest = txtsnap.GetLatestSnapshot();
                // anchorEnd only affects tracking to the latest snapshot; anchorStart is passed to
                // the projection mapping itself.
                range = TrackingExtensions.TrackSpan(range, txtsnap, latest, true, anchorEnd);

                latestSnapshot = latest;
            }

            // produce the range            
            return range.ToRange(latestSnapshot);
        }

        return default;
    }

    /// <summary>
    /// Maps range form the projection to source within same projection snapshot.
    /// Ommits mapping to latest projection snapshot.
    /// </summary>
    /// <param name="range">Range in projection snapshot.</param>
    /// <returns>the range in source snapshot. May return invalid range if it did not project.</returns>
    public Range MapToSourceRange(Range range)
    {
        if (Projection != null && !range.IsDefault)
        {
            // The range is read against the content snapshot, so it must come from that snapshot
            // rather than the source.
            return MapToSourceRange(range.ToSpan(Projection.ContentSnapshot), false, false);
        }

        return range;
    }

    /// <summary>
    /// Whether a Position is within secondary buffers referenced by this projection.
    /// </summary>
    /// <param name="position">The position to map.</param>
    /// <param name="mapped">The mapped position if it is nonprimary buffer.</param>
    /// <returns>true if it is not within primary buffer.</returns>
    public bool IsInSecondarySnapshot(Position position, out int offset, out int mapped)
    {
        offset            = -1;
        mapped = -1;

        if (!Projection.IsIdentity() && position.Line >= 0 && position.Character >= 0)
        {
            // offset is set to the source offset even when the mapping then fails.
            return Projection.TryMapFromSource(offset = position.GetPos(Projection.SourceSnapshot), out mapped);
        }
        
        return false;
    }
}
