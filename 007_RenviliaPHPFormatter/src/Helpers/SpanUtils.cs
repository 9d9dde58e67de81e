using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;
using System;

namespace Renvilia.PHP.Formatter.Helpers
{
    internal static class SpanUtils
    {
        /// <summary>
        /// Create a span from int start and length avoiding negative values.
        /// </summary>
        public static Span SafeSpan(int start, int length)
        {
            if (start >= 0 && length >= 0)
            {
                return new Span(start, length);
            }
            else
            {
                return Span.Invalid;
            }
        }

        /// <summary>
        /// Create a span composed by the <paramref name="previous"/> and <paramref name="next"/> span.
        /// </summary>
        public static Span SafeCombineSpan(Span previous, Span next)
        {
            if (!previous.IsValid)
            {
                return next;
            }

            if (!next.IsValid)
            {
                return previous;
            }

            if (previous.StartOrInvalid() > next.End)
            {
                // Incongruent
                return Span.Invalid;
            }

            return Span.Combine(previous, next);
        }

        /// <summary>
        /// Create a span composed by the <paramref name="s1"/>, <paramref name="s2"/> and <paramref name="s3"/> span
        /// skipping the ranges that result having negative lenght.
        /// </summary>
        public static Span CombineValid(Span s1, Span s2, Span s3 = default)
        {
            Span result = s1;

            if (s2.Length > 0)
            {
                result = result.IsValid ? Span.Combine(result, s2) : s2;
            }

            if (s3.Length > 0)
            {
                result = result.IsValid ? Span.Combine(result, s3) : s3;
            }

            return result;
        }

        /// <summary>
        /// Returns the gap between two spans, e.g. [2,5) and [8,10) give [5,8). Overlap gives
        /// Invalid; touching spans give an empty span.
        /// </summary>
        public static Span SpanIntermission(Span previous, Span next)
        {
            if (!previous.IsValid || !next.IsValid || previous.End > next.Start)
            {
                return Span.Invalid;
            }

            return Span.FromBounds(previous.End, next.Start);
        }

        public static Span SpanIntermission(int previous, Span next)
        {
            if (previous < 0 || !next.IsValid || previous > next.Start)
            {
                return Span.Invalid;
            }

            return Span.FromBounds(previous, next.Start);
        }

        public static Span SpanIntermission(Span previous, int next)
        {
            if (!previous.IsValid || next < 0 || previous.End > next)
            {
                return Span.Invalid;
            }

            return Span.FromBounds(previous.End, next);
        }

        public static Span ItemSpan(this ArrayItem item)
        {
            // Value is assumed non-null here; ItemsSpan only calls this on items whose Value is
            // set.
            return SafeCombineSpan(item.Index != null ? item.Index.Span : Span.Invalid, item.Value.Span);
        }

        /// <summary>
        /// Spans from the first to the last item with a non-null Value and skips null entries at
        /// either end. An empty or all-null list gives Invalid.
        /// </summary>
        public static Span ItemsSpan(this ReadOnlySpan<ArrayItem> items)
        {
            for (int i = 0; i < items.Length; i++)
            {
                var first = items[i];

                if (first.Value != null)
                {
                    for (int j = items.Length - 1; j >= i; j--)
                    {
                        var last = items[j];

                        if (last.Value != null)
                            return SafeCombineSpan(first.ItemSpan(), last.ItemSpan());
                    }
                }
            }

            return Span.Invalid;
        }

        /// <summary>
        /// Return <paramref name="s"/>'s start if valid. Otherwise, returns -1.
        /// </summary>
        public static int StartOrInvalid(this Span s) => s.IsValid ? s.Start : -1;

        /// <summary>
        /// Return <paramref name="s"/>'s end if valid. Otherwise, returns -1.
        /// </summary>
        public static int EndOrInvalid(this Span s) => s.IsValid ? s.End : -1;
    }
}
