/*
 * Small collection extensions: a ForEach with a direct-indexing path for arrays, AddNotNull,
 * SelectToArray that sizes its result from Count, and ConcatSafe, which treats a null input as
 * empty.
 */
using System;
using System.Collections.Generic;

namespace Renvilia.PHP.Refactoring.Helpers
{
    internal static class EnumerableUtils
    {
        public static void ForEach<T>(this IEnumerable<T> enumeration, Action<T> action)
        {
            Contract.ThrowIfNull(enumeration);
            Contract.ThrowIfNull(action);

            // Arrays are walked by index without an enumerator. The visiting order matches the
            // foreach fallback.
            if (enumeration is T[] array)
            {
                for (int i = 0; i < array.Length; i++)
                {
                    action(array[i]);
                }
            }
            else
            {
                // fallback
                foreach (var item in enumeration)
                {
                    action(item);
                }
            }
        }

        /// <summary>
        /// Returns whether the item was added, so a call can append and test in one step.
        /// </summary>
        public static bool AddNotNull<T>(this IList<T> list, T obj) where T : class
        {
            if (obj != null)
            {
                list.Add(obj);
                return true;
            }

            return false;
        }

        public static TResult[] SelectToArray<T, TResult>(this IReadOnlyList<T> items, Func<T, TResult> selector)
        {
            // The result is sized once from Count, so the list must keep its size while the
            // selector runs.
            var result = new TResult[items.Count];
            for (int i = 0; i < result.Length; i++)
            {
                result[i] = selector(items[i]);
            }

            return result;
        }

        /// <summary>
        /// Concatenates two enumerations, either of which may be <c>null</c>.
        /// </summary>
        public static IEnumerable<T> ConcatSafe<T>(this IEnumerable<T> first, IEnumerable<T> second)
        {
            // If both inputs are null the result is an empty array. If only one is null the other
            // is returned as it is, unwrapped.
            if (second == null) return first ?? Array.Empty<T>();
            if (first == null) return second;
            return System.Linq.Enumerable.Concat(first, second);
        }
    }
}
