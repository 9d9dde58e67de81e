/*
 * Orders known literal values through one shared comparer instance: null sorts before anything,
 * and only int, string or bool pairs of the same type compare.
 */
using System;
using System.Collections.Generic;

namespace Renvilia.PHP.ControlFlow.Analysis.Helpers
{
    /// <summary>
    /// Comparator of known values of literal expressions.
    /// </summary>
    internal sealed class PhpValueComparer : IComparer<object>
    {
        public static readonly PhpValueComparer Instance = new PhpValueComparer();

        private PhpValueComparer() { }

        public int Compare(object x, object y)
        {
            // Catches both-null and the same boxed instance; equal ints boxed separately go on to
            // the int comparison.
            if (x == y)
                return 0;
            if (x == null)
                return -1;
            if (y == null)
                return 1;

            if (x.GetType() == typeof(int) && y.GetType() == typeof(int))
                return ((int)x).CompareTo((int)y);
            // Ordinal comparison goes by UTF-16 code units, so "B" sorts before "a".
            if (x.GetType() == typeof(string) && y.GetType() == typeof(string))
                return string.CompareOrdinal((string)x, (string)y);
            if (x.GetType() == typeof(bool) && y.GetType() == typeof(bool))
                return ((bool)x).CompareTo((bool)y);

            throw new NotSupportedException();
        }
    }
}
