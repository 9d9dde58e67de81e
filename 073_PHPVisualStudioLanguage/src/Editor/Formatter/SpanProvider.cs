/*
 * Splits a span of a projection snapshot into pieces that each come from a single source buffer,
 * and pairs each piece with that buffer's content type. A snapshot that is not a projection yields
 * nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Projection;
using Microsoft.VisualStudio.Utilities;

namespace PHP.VisualStudio.Language.Editor.Formatter
{
    /// <summary>
    /// Provides spans from a snapshot span that is a projection.
    /// </summary>
    internal class SpanProvider
    {
        public static IEnumerable<(Span span, IContentType contentType)> GetAllSpans(SnapshotSpan snapshotSpan)
        {
            var offset = 0;
            var projectionSnapshot = snapshotSpan.Snapshot as IProjectionSnapshot;

            if (projectionSnapshot != null)
            {
                foreach (var sourceSpan in projectionSnapshot.GetSourceSpans())
                {
                    // offset is where the current source span starts in projection coordinates,
                    // since source spans are laid end to end. For example, lengths 10, 5 and 20
                    // with a request of 12..25 yield 12..15 and then 15..25, and the loop stops
                    // once offset reaches 25.
                    if (offset >= snapshotSpan.End.Position)
                    {
                        break;
                    }

                    var end = offset + sourceSpan.Length;
                    if (end > snapshotSpan.Start)
                    {
                        var start = Math.Max(snapshotSpan.Start, offset);
                        end = Math.Min(snapshotSpan.End, end);
                        yield return (Span.FromBounds(start, end), sourceSpan.Snapshot.ContentType);
                    }

                    offset = end;
                }
            }
        }
    }
}
