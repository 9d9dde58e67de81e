/*
 * Adds ReadOnlySpan<char> extensions that compare a span with a string: ordinal by default,
 * ordinal ignoring case, or by a chosen StringComparison, with no substring allocated.
 */
using System;

namespace Renvilia.PHP.Blade.Helpers
{
    static class StringHelpers
    {
        public static bool Equals(this ReadOnlySpan<char> a, string b, StringComparison comparison) => a.Equals(b.AsSpan(), comparison);
        public static bool Equals(this ReadOnlySpan<char> a, string b) => a.Equals(b.AsSpan(), StringComparison.Ordinal);
        public static bool EqualsIgnoreCase(this ReadOnlySpan<char> a, string b) => a.Equals(b.AsSpan(), StringComparison.OrdinalIgnoreCase);
    }
}
