using System.Collections.Generic;
using Renvilia.PHP.Text;
using Renvilia.Text.Snapshot;

namespace Renvilia.Text.Tracking
{
    /// <summary>
    /// Maps tracked spans and positions through the changes between two versions of a text.
    /// </summary>
    public static class TextSnapSpanOperations
    {
        /// <summary>
        /// One change as lengths only: text of <c>OldLength</c> at <c>Start</c> became text of <c>NewLength</c>.
        /// </summary>
        readonly struct Replacement
        {
            public readonly int Start, OldLength, NewLength;

            public Replacement(int start, int oldLength, int newLength)
            {
                Start = start;
                OldLength = oldLength;
                NewLength = newLength;
            }
        }

        /// <summary>
        /// Gets the span in <paramref name="target"/>. Text inserted at the start of the span is
        /// taken in when <paramref name="startInclusive"/>, text inserted at its end when
        /// <paramref name="endInclusive"/>; deleted text shrinks the span. The target may be newer or
        /// older than the span's version; <see cref="Span.Invalid"/> is returned when no chain of
        /// versions joins the two.
        /// </summary>
        public static Span TrackSpan(this ITextSnapSpan span, ITextSnapVersion target, bool startInclusive = true, bool endInclusive = false)
        {
            var result = span.Span;
            if (!result.IsValid || span.SnapshotVersion == target)
            {
                return result;
            }

            if (!TryGetReplacements(span.SnapshotVersion, target, out var steps))
            {
                return Span.Invalid;
            }

            int start = result.Start, end = result.End;
            foreach (var step in steps)
            {
                start = TrackPoint(start, step, moveOnInsert: !startInclusive);
                end = TrackPoint(end, step, moveOnInsert: endInclusive);

                if (end < start)
                {
                    end = start;
                }
            }

            return Span.FromBounds(start, end);
        }

        /// <summary>
        /// Gets the position in <paramref name="target"/>; it follows the start of the empty tracked
        /// span, so text inserted right at it pushes it forward unless <paramref name="startInclusive"/>.
        /// -1 is returned when no chain of versions joins the two.
        /// </summary>
        public static int TrackPosition(this ITextSnapSpan position, ITextSnapVersion target, bool startInclusive = true, bool endInclusive = false)
        {
            var span = TrackSpan(position, target, startInclusive, endInclusive);
            return span.IsValid ? span.Start : -1;
        }

        /// <summary>
        /// Collects the replacements that lead from <paramref name="from"/> to <paramref name="to"/>, one list per
        /// version step, following the chain forward, or backward with the changes reversed.
        /// </summary>
        static bool TryGetReplacements(ITextSnapVersion from, ITextSnapVersion to, out List<Replacement[]> steps)
        {
            steps = new List<Replacement[]>();

            for (var v = from; v != null; v = v.Next)
            {
                if (v == to)
                {
                    return true;
                }

                steps.Add(Forward(v.Changes));
            }

            steps.Clear();

            for (var v = to; v != null; v = v.Next)
            {
                if (v == from)
                {
                    steps.Reverse();
                    return true;
                }

                steps.Add(Backward(v.Changes));
            }

            return false;
        }

        static Replacement[] Forward(IReadOnlyList<TextSnapChange> changes)
        {
            var result = new Replacement[changes.Count];
            for (int i = 0; i < result.Length; i++)
            {
                var c = changes[i];
                result[i] = new Replacement(c.Span.Start, c.Span.Length, c.NewText?.Length ?? 0);
            }

            return result;
        }

        /// <summary>
        /// The inverse changes: each new text, at its place in the new text, is replaced back by the
        /// old length.
        /// </summary>
        static Replacement[] Backward(IReadOnlyList<TextSnapChange> changes)
        {
            var result = new Replacement[changes.Count];
            int delta = 0;
            for (int i = 0; i < result.Length; i++)
            {
                var c = changes[i];
                var newLength = c.NewText?.Length ?? 0;
                result[i] = new Replacement(c.Span.Start + delta, newLength, c.Span.Length);
                delta += newLength - c.Span.Length;
            }

            return result;
        }

        /// <summary>
        /// Maps a point through replacements ordered by position. A point inside replaced text goes
        /// to the start of the new text, or to its end when <paramref name="moveOnInsert"/>; so does
        /// a point right at an insertion.
        /// </summary>
        static int TrackPoint(int point, Replacement[] replacements, bool moveOnInsert)
        {
            int delta = 0;
            foreach (var r in replacements)
            {
                var end = r.Start + r.OldLength;

                if (r.Start > point)
                {
                    break;
                }

                if (end < point || (end == point && r.OldLength != 0))
                {
                    // wholly before the point
                    delta += r.NewLength - r.OldLength;
                    continue;
                }

                if (r.OldLength == 0)
                {
                    // insertion right at the point
                    if (moveOnInsert)
                    {
                        delta += r.NewLength;
                        continue;
                    }

                    break;
                }

                // the point is in the replaced text
                return r.Start + delta + (moveOnInsert ? r.NewLength : 0);
            }

            return point + delta;
        }
    }
}
