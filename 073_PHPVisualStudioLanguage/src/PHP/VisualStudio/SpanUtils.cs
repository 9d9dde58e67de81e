/*
 * Extension helpers for text spans and positions: spotting spans that cross a line end, mapping
 * spans and positions between versions of one text buffer, covering a whole snapshot, and merging
 * two spans while tolerating invalid ones.
 */
using System;
using Microsoft.VisualStudio.Text;

namespace PHP.VisualStudio
{
    internal static class SpanUtils
    {
        public static bool IsMultiline(this Renvilia.PHP.Text.Span span, ITextSnapshot snapshot)
        {
            return span.Length != 0 && snapshot.GetLineFromPosition(span.Start).End < span.End;
        }

        public static Span TrackSpan(this Span astSpan, ITextVersion astVersion, ITextVersion resultVersion, SpanTrackingMode trackingMode = SpanTrackingMode.EdgeExclusive)
        {
            // Equal version numbers return the span unchanged, before the buffers are compared.
            if (astVersion.VersionNumber == resultVersion.VersionNumber)
            {
                return astSpan;
            }

            if (astVersion.TextBuffer != resultVersion.TextBuffer)
            {
                // Spans can only be mapped within one buffer; versions from different buffers
                // throw.
                throw new ArgumentException();
            }

            // The direction comes from comparing version numbers: a newer target tracks forward,
            // an older one backward.
            return resultVersion.VersionNumber > astVersion.VersionNumber ?
                Tracking.TrackSpanForwardInTime(trackingMode, astSpan, astVersion, resultVersion) :
                Tracking.TrackSpanBackwardInTime(trackingMode, astSpan, astVersion, resultVersion);
        }

        public static int TrackPosition(this int position, ITextVersion versionFrom, ITextVersion versionTo, PointTrackingMode pointTrackingMode = PointTrackingMode.Positive)
        {
            // Same rules as TrackSpan: equal versions return the position unchanged, different
            // buffers throw, and the version order picks the direction.
            if (versionFrom.VersionNumber == versionTo.VersionNumber)
            {
                return position;
            }

            if (versionFrom.TextBuffer != versionTo.TextBuffer)
            {
                throw new ArgumentException();
            }

            return versionTo.VersionNumber > versionFrom.VersionNumber ?
                Tracking.TrackPositionForwardInTime(pointTrackingMode, position, versionFrom, versionTo) :
                Tracking.TrackPositionBackwardInTime(pointTrackingMode, position, versionFrom, versionTo);
        }

        public static SnapshotSpan SnapshotSpan(this ITextSnapshot snapshot)
        {
            // A span from 0 to Length covering the whole snapshot; it is empty for an empty
            // snapshot.
            return new SnapshotSpan(snapshot, 0, snapshot.Length);
        }

        public static Renvilia.PHP.Text.Span CombineSafe(this Renvilia.PHP.Text.Span span1, Renvilia.PHP.Text.Span span2)
        {
            // An invalid span defers to the other one; when both are invalid, span2 is returned as
            // it is.
            if (!span1.IsValid)
            {
                return span2;
            }
            
            if (!span2.IsValid)
            {
                return span1;
            }

            // The arguments are ordered so that the span starting first goes first. For example,
            // span1 30..40 and span2 5..10 are passed as (span2, span1).
            return span1.Start > span2.End ?
                Renvilia.PHP.Text.Span.Combine(span2, span1) :
                Renvilia.PHP.Text.Span.Combine(span1, span2);
        }
    }
}
