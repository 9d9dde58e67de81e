using System;
using System.Collections.Generic;
using System.Linq;

namespace Renvilia.PHP.LanguageServer
{
    /// <summary>
    /// Enumeration helpers of the server (the engine parts keep their own internal copies).
    /// </summary>
    internal static class EnumerationUtils
    {
        public static TResult[] SelectToArray<T, TResult>(this ReadOnlySpan<T> items, Func<T, TResult> selector)
        {
            var result = new TResult[items.Length];
            for (int i = 0; i < result.Length; i++)
            {
                result[i] = selector(items[i]);
            }

            return result;
        }

        /// <summary>
        /// Projects the items into a new array; <c>null</c> gives <c>null</c>.
        /// </summary>
        public static TResult[] SelectToArray<T, TResult>(this IEnumerable<T> items, Func<T, TResult> selector)
        {
            if (items == null)
            {
                return null;
            }

            if (items is IReadOnlyList<T> list)
            {
                var result = new TResult[list.Count];
                for (int i = 0; i < result.Length; i++)
                {
                    result[i] = selector(list[i]);
                }

                return result;
            }

            return items.Select(selector).ToArray();
        }

        /// <summary>
        /// The distinct items in their first-seen order.
        /// </summary>
        public static T[] DistinctToArray<T>(this IEnumerable<T> items) => items.Distinct().ToArray();

        /// <summary>
        /// Concatenates two enumerations, either of which may be <c>null</c>.
        /// </summary>
        public static IEnumerable<T> ConcatSafe<T>(this IEnumerable<T> first, IEnumerable<T> second)
        {
            if (second == null) return first;
            if (first == null) return second;
            return first.Concat(second);
        }

        /// <summary>
        /// An array of the items; <c>null</c> gives an empty array.
        /// </summary>
        public static T[] ToArraySafe<T>(this IEnumerable<T> items) => items == null ? Array.Empty<T>() : items as T[] ?? items.ToArray();

        /// <summary>
        /// Adds the items one by one; the list must be able to grow.
        /// </summary>
        public static void AddRange<T>(this IList<T> list, IEnumerable<T> items)
        {
            foreach (var item in items)
            {
                list.Add(item);
            }
        }

        /// <summary>
        /// Removes trailing white-space characters; returns the same builder.
        /// </summary>
        public static System.Text.StringBuilder TrimEnd(this System.Text.StringBuilder builder)
        {
            int length = builder.Length;
            while (length > 0 && char.IsWhiteSpace(builder[length - 1]))
            {
                length--;
            }

            builder.Length = length;
            return builder;
        }

        public static IEnumerable<T> WhereNotNull<T>(this IEnumerable<T> items) where T : class => items.Where(x => x != null);

        /// <summary>
        /// Calls <paramref name="action"/> for each item; a <c>null</c> enumeration does nothing.
        /// </summary>
        public static void ForEach<T>(this IEnumerable<T> items, Action<T> action) => Foreach(items, action);

        /// <summary>
        /// Calls <paramref name="action"/> for each item; a <c>null</c> enumeration does nothing.
        /// </summary>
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

        /// <summary>
        /// Whether the enumeration is known to be empty without enumerating it: <c>null</c> or an
        /// empty collection. Any other enumeration may have items.
        /// </summary>
        public static bool IsEmptyForSure<T>(this IEnumerable<T> items)
        {
            return items == null
                || (items is ICollection<T> collection && collection.Count == 0)
                || (items is IReadOnlyCollection<T> readOnly && readOnly.Count == 0);
        }
    }
}
