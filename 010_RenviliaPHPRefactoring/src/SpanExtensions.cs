/*
 * Containment and union helpers for source spans used while matching a selection against syntax
 * elements.
 */
using Renvilia.PHP.Text;
using System;

namespace Renvilia.PHP.Refactoring
{
    public static class SpanExtensions
    {
        public static bool Includes(this Span span, Span other)
        {
            // Inclusive on both ends, so a span includes itself and any span sharing its bounds.
            return (span.Start <= other.Start && span.End >= other.End);
        }

        /// <summary>
        /// A position equal to End counts as inside, e.g. a span 10 to 20 includes 20.
        /// </summary>
        public static bool Includes(this Span span, int pos)
        {
            return (span.Start <= pos && span.End >= pos);
        }

        /// <summary>
        /// The smallest span covering all valid <paramref name="spans"/>; invalid when there is none.
        /// </summary>
        public static Span Combine(this ReadOnlySpan<Span> spans)
        {
            // Each span is folded in turn, starting from Span.Invalid.
            var result = Span.Invalid;
            foreach (var span in spans)
            {
                result = Span.Combine(result, span);
            }
            return result;
        }
    }
}
