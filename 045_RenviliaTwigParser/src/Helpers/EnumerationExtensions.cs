/*
 * Adds an array projection for lists that indexes the list directly. A null or empty list returns
 * the shared empty array instead of a new allocation.
 */
using System;
using System.Collections.Generic;

namespace PHP.VisualStudio.Language.Nodes
{
    internal static class EnumerationExtensions
    {
        /// <summary>Projects the items of a list into a new array.</summary>
        public static TResult[] SelectToArray<T, TResult>(this IList<T> list, Func<T, TResult> selector)
        {
            if (list == null || list.Count == 0)
            {
                return Renvilia.PHP.Syntax.EmptyArray<TResult>.Instance;
            }

            // Sized from Count up front, so the selector runs once per item, in list order.
            var result = new TResult[list.Count];
            for (var i = 0; i < result.Length; i++)
            {
                result[i] = selector(list[i]);
            }
            return result;
        }
    }
}
