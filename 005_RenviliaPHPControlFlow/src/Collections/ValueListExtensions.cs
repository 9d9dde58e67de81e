using System;
using System.Collections.Generic;
using System.Text;

namespace Renvilia.PHP.ControlFlow.Collections
{
    /// <summary>
    /// Queries over a <see cref="ValueList{T}"/>.
    /// </summary>
    public static class ValueListExtensions
    {
        /// <summary>
        /// The items, among those matching <paramref name="predicate"/>, whose key is the key of an
        /// earlier such item; the first item of each key is not returned.
        /// </summary>
        public static IEnumerable<T> SelectDuplicities<T, TKey>(this ValueList<T> list, Func<T, TKey> keySelector, Func<T, bool> predicate)
        {
            if (list.Count < 2)
            {
                yield break;
            }

            var keys = new HashSet<TKey>();
            for (int i = 0; i < list.Count; i++)
            {
                var item = list[i];
                if (predicate(item) && !keys.Add(keySelector(item)))
                {
                    yield return item;
                }
            }
        }

        /// <summary>
        /// The texts of the items, separated by <paramref name="separator"/>.
        /// </summary>
        public static string Join<T>(this ValueList<T> list, string separator, Func<T, string> selector)
        {
            var result = new StringBuilder();
            for (int i = 0; i < list.Count; i++)
            {
                if (i != 0)
                {
                    result.Append(separator);
                }

                result.Append(selector(list[i]));
            }

            return result.ToString();
        }
    }
}
