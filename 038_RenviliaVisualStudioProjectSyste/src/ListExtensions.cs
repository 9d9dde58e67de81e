/*
 * Small collection helpers: an order-sensitive, element-wise equality test for read-only lists,
 * and a null-or-empty check.
 */
using System;
using System.Collections.Generic;

namespace Renvilia.VisualStudio.ProjectSystem
{
    static class ListExtensions
    {
        /// <summary>
        /// Counts are compared first, then items at the same index using the given comparer, so
        /// [1,2] and [2,1] are unequal. A null left or right list throws NullReferenceException.
        /// </summary>
        public static bool AreEqual<T>(this IReadOnlyList<T> left, IReadOnlyList<T> right, IEqualityComparer<T> comparer)
        {
            if (left.Count != right.Count)
            {
                return false;
            }

            for (int i = 0; i < left.Count; i++)
            {
                if (!comparer.Equals(left[i], right[i]))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// True for a null or empty collection.
        /// </summary>
        public static bool IsNullOrEmpty<T>(this ICollection<T> collection)
        {
            return collection == null || collection.Count == 0;
        }
    }
}
