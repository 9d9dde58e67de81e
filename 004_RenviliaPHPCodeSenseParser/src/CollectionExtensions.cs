using System;
using System.Collections.Generic;
using Renvilia.PHP.Syntax;

namespace Renvilia.PHP.CodeSense.Parser
{
    /// <summary>
    /// Helpers over lists and spans used by the rules.
    /// </summary>
    internal static class CollectionExtensions
    {
        /// <summary>
        /// Maps every item into a new array; an empty span gives the shared empty array.
        /// </summary>
        public static TResult[] SelectToArray<T, TResult>(this ReadOnlySpan<T> items, Func<T, TResult> selector)
        {
            if (items.IsEmpty)
            {
                return EmptyArray<TResult>.Instance;
            }

            var result = new TResult[items.Length];
            for (int i = 0; i < items.Length; i++)
            {
                result[i] = selector(items[i]);
            }

            return result;
        }

        /// <summary>
        /// The last item of a non-empty list.
        /// </summary>
        public static T Last<T>(this List<T> list) => list[list.Count - 1];

        /// <summary>
        /// Removes the last item of a non-empty list.
        /// </summary>
        public static void RemoveLast<T>(this List<T> list) => list.RemoveAt(list.Count - 1);
    }
}
