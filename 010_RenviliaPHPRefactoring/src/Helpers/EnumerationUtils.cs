using System;
using System.Collections.Generic;

namespace Renvilia.PHP.Refactoring
{
    /// <summary>
    /// Helpers for arrays and enumerations.
    /// </summary>
    internal static class EnumerationUtils
    {
        /// <summary>
        /// Index of the first item matching <paramref name="predicate"/>, or <c>-1</c>.
        /// </summary>
        public static int IndexOf<T>(ReadOnlySpan<T> items, Func<T, bool> predicate)
        {
            for (int i = 0; i < items.Length; i++)
            {
                if (predicate(items[i]))
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// Whether all items match <paramref name="predicate"/>; <c>true</c> for no items.
        /// </summary>
        public static bool All<T>(this ReadOnlySpan<T> items, Func<T, bool> predicate)
        {
            return IndexOf(items, item => !predicate(item)) < 0;
        }

        /// <summary>
        /// Whether both arrays have the same length and equal items; <c>null</c> equals an empty array.
        /// </summary>
        public static bool ArrayValueEquals<T>(this T[] a, T[] b)
        {
            var x = a ?? Array.Empty<T>();
            var y = b ?? Array.Empty<T>();

            if (x.Length != y.Length)
            {
                return false;
            }

            var comparer = EqualityComparer<T>.Default;
            for (int i = 0; i < x.Length; i++)
            {
                if (!comparer.Equals(x[i], y[i]))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// The items that are not <c>null</c>.
        /// </summary>
        public static IEnumerable<T> WhereNotNull<T>(this IEnumerable<T> items) where T : class
        {
            foreach (var item in items)
            {
                if (item != null)
                {
                    yield return item;
                }
            }
        }
    }
}
