using System;
using System.Collections.Generic;
using System.Linq;

namespace PHP.VisualStudio.Language
{
    /// <summary>
    /// Collection helpers of the language service; <c>null</c> collections count as empty.
    /// </summary>
    internal static class EnumerableExtension
    {
        /// <summary>The items as an array; an array is returned as it is, <c>null</c> gives an empty array.</summary>
        public static T[] ToArraySafe<T>(this IEnumerable<T> items)
        {
            if (items == null)
            {
                return Array.Empty<T>();
            }

            return items as T[] ?? items.ToArray();
        }

        /// <summary>Concatenates two sequences, either of which may be <c>null</c>.</summary>
        public static IEnumerable<T> ConcatSafe<T>(this IEnumerable<T> first, IEnumerable<T> second)
        {
            if (first == null)
            {
                return second ?? Enumerable.Empty<T>();
            }

            return second == null ? first : first.Concat(second);
        }

        /// <summary>The distinct items as an array.</summary>
        public static T[] DistinctToArray<T>(this IEnumerable<T> items) => items == null ? Array.Empty<T>() : items.Distinct().ToArray();

        /// <summary>The count of the distinct items.</summary>
        public static int DistinctCount<T>(this IEnumerable<T> items) => items == null ? 0 : new HashSet<T>(items).Count;

        /// <summary>The items that are not <c>null</c>.</summary>
        public static IEnumerable<T> WhereNotNull<T>(this IEnumerable<T> items) where T : class => items == null ? Enumerable.Empty<T>() : items.Where(x => x != null);

        /// <summary>Calls <paramref name="action"/> for each item.</summary>
        public static void Foreach<T>(this IEnumerable<T> items, Action<T> action)
        {
            if (items != null)
            {
                foreach (var item in items)
                {
                    action(item);
                }
            }
        }

        /// <summary>Calls <paramref name="action"/> for each item.</summary>
        public static void ForEach<T>(this IEnumerable<T> items, Action<T> action) => Foreach(items, action);

        /// <summary>Maps the items to a new array.</summary>
        public static TResult[] SelectToArray<T, TResult>(this IReadOnlyList<T> items, Func<T, TResult> selector)
        {
            if (items == null || items.Count == 0)
            {
                return Array.Empty<TResult>();
            }

            var result = new TResult[items.Count];
            for (int i = 0; i < result.Length; i++)
            {
                result[i] = selector(items[i]);
            }

            return result;
        }

        /// <summary>Maps the items to a new array.</summary>
        public static TResult[] SelectToArray<T, TResult>(this ReadOnlySpan<T> items, Func<T, TResult> selector)
        {
            if (items.IsEmpty)
            {
                return Array.Empty<TResult>();
            }

            var result = new TResult[items.Length];
            for (int i = 0; i < result.Length; i++)
            {
                result[i] = selector(items[i]);
            }

            return result;
        }

        /// <summary>A copy of <paramref name="count"/> items from <paramref name="start"/>.</summary>
        public static T[] TakeArray<T>(this T[] array, int start, int count)
        {
            if (count <= 0)
            {
                return Array.Empty<T>();
            }

            var result = new T[count];
            Array.Copy(array, start, result, 0, count);
            return result;
        }

        /// <summary>Whether the array is <c>null</c> or has no items.</summary>
        public static bool IsNullOrEmpty<T>(this T[] array) => array == null || array.Length == 0;
    }

    /// <summary>
    /// Array helpers.
    /// </summary>
    internal static class ArrayExtension
    {
        /// <summary>Index of the first item that matches <paramref name="predicate"/>, or -1.</summary>
        public static int IndexOf<T>(IReadOnlyList<T> items, Func<T, bool> predicate)
        {
            for (int i = 0; i < items.Count; i++)
            {
                if (predicate(items[i]))
                {
                    return i;
                }
            }

            return -1;
        }
    }
}
