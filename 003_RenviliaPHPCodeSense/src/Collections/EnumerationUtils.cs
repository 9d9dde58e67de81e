using System;

namespace Renvilia.PHP.CodeSense.Collections
{
    internal static class EnumerationUtils
    {
        /// <summary>
        /// Creates a new array of <paramref name="first"/>, then <paramref name="item"/>, then <paramref name="second"/>.
        /// </summary>
        public static T[] Concat<T>(ReadOnlySpan<T> first, T item, ReadOnlySpan<T> second)
        {
            var result = new T[first.Length + 1 + second.Length];
            first.CopyTo(result);
            result[first.Length] = item;
            second.CopyTo(result.AsSpan(first.Length + 1));
            return result;
        }
    }
}
