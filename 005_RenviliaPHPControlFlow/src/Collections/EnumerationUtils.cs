using System;
using System.Collections.Generic;

namespace Renvilia.PHP.ControlFlow
{
    /// <summary>
    /// Helpers for arrays and enumerations.
    /// </summary>
    internal static class EnumerationUtils
    {
        /// <summary>
        /// Whether the enumeration is known to be empty without enumerating it: <c>null</c> or an
        /// empty collection. Any other enumeration may have items.
        /// </summary>
        public static bool IsEmptyForSure<T>(IEnumerable<T> items)
        {
            return items == null
                || (items is ICollection<T> collection && collection.Count == 0)
                || (items is IReadOnlyCollection<T> readOnly && readOnly.Count == 0);
        }

        /// <summary>
        /// The last item, or <c>default</c> when the list is <c>null</c> or empty.
        /// </summary>
        public static T LastOrDefault<T>(IList<T> list)
        {
            return list != null && list.Count != 0 ? list[list.Count - 1] : default;
        }

        /// <summary>
        /// Copies a part of <paramref name="array"/> into a new array of the base type.
        /// </summary>
        public static TTarget[] CastToArray<TSource, TTarget>(TSource[] array, int offset, int count) where TSource : TTarget
        {
            if (count == 0)
            {
                return Syntax.EmptyArray<TTarget>.Instance;
            }

            var result = new TTarget[count];
            for (int i = 0; i < count; i++)
            {
                result[i] = array[offset + i];
            }

            return result;
        }

        /// <summary>
        /// A shallow copy of the array; <c>null</c> and empty arrays are returned as they are.
        /// </summary>
        public static T[] CloneArray<T>(T[] array)
        {
            if (array == null || array.Length == 0)
            {
                return array;
            }

            var result = new T[array.Length];
            Array.Copy(array, result, array.Length);
            return result;
        }
    }
}
