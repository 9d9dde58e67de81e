/*
 * Equality comparer for character memory slices that compares their spans under a fixed
 * StringComparison. Shared ordinal and invariant-culture ignore-case instances are offered in
 * place of a public constructor.
 */
using System;
using System.Collections.Generic;

namespace PHP.VisualStudio.Language.Nodes.Helpers
{
    sealed class MemoryCharComparer : IEqualityComparer<ReadOnlyMemory<char>>
    {
        public static readonly MemoryCharComparer Ordinal = new MemoryCharComparer(StringComparison.Ordinal);
        public static readonly MemoryCharComparer InvariantCultureIgnoreCase = new MemoryCharComparer(StringComparison.InvariantCultureIgnoreCase);

        readonly StringComparison _comparison;

        MemoryCharComparer(StringComparison comparison)
        {
            _comparison = comparison;
        }

        public bool Equals(ReadOnlyMemory<char> x, ReadOnlyMemory<char> y)
        {
            return System.MemoryExtensions.Equals(x.Span, y.Span, _comparison);
        }

        public int GetHashCode(ReadOnlyMemory<char> obj)
        {
            // The hash is the length alone, so all slices of equal length fall into one bucket.
            return obj.Length;
        }
    }
}
