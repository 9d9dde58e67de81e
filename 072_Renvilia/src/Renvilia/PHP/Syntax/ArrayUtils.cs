using System;
using System.Collections.Generic;
using System.Linq;

namespace Renvilia.PHP.Syntax
{
    /// <summary>
    /// Helpers over arrays that treat <c>null</c> as an empty array.
    /// </summary>
    public static class ArrayUtils
    {
        /// <summary>
        /// Shared empty array of strings.
        /// </summary>
        public static string[] EmptyStrings => EmptyArray<string>.Instance;

        /// <summary>
        /// Shared empty array of <typeparamref name="T"/>.
        /// </summary>
        public static T[] Empty<T>() => EmptyArray<T>.Instance;

        /// <summary>
        /// Gets whether the collection has any item; <c>null</c> has none.
        /// </summary>
        public static bool Any<T>(IEnumerable<T> items) => items != null && (items is ICollection<T> c ? c.Count != 0 : items.Any());

        /// <summary>
        /// A new array of the items of <paramref name="first"/> followed by those of <paramref name="second"/>;
        /// either one is returned as it is when the other is empty.
        /// </summary>
        public static T[] Concat<T>(T[] first, T[] second)
        {
            if (first == null || first.Length == 0) return second ?? Empty<T>();
            if (second == null || second.Length == 0) return first;

            var result = new T[first.Length + second.Length];
            Array.Copy(first, result, first.Length);
            Array.Copy(second, 0, result, first.Length, second.Length);
            return result;
        }

        /// <summary>
        /// A new array of the items of <paramref name="first"/> followed by <paramref name="last"/>.
        /// </summary>
        public static T[] Concat<T>(T[] first, T last)
        {
            var length = first != null ? first.Length : 0;
            var result = new T[length + 1];
            if (length != 0) Array.Copy(first, result, length);
            result[length] = last;
            return result;
        }

        /// <summary>
        /// Gets whether both arrays have equal items in the same order; <c>null</c> equals an empty array.
        /// </summary>
        public static bool Equals<T>(T[] a, T[] b)
        {
            if (ReferenceEquals(a, b)) return true;
            if ((a == null || a.Length == 0) && (b == null || b.Length == 0)) return true;
            if (a == null || b == null || a.Length != b.Length) return false;

            var comparer = EqualityComparer<T>.Default;
            for (int i = 0; i < a.Length; i++)
            {
                if (!comparer.Equals(a[i], b[i])) return false;
            }
            return true;
        }
    }

    /// <summary>
    /// Helpers over lists and collections that treat <c>null</c> as empty.
    /// </summary>
    public static class ListUtils
    {
        /// <summary>
        /// Gets whether the list is <c>null</c> or has no items.
        /// </summary>
        public static bool IsEmpty<T>(this IReadOnlyCollection<T> items) => items == null || items.Count == 0;

        /// <summary>
        /// The items as an array: the same instance when it already is one, an empty array for <c>null</c>.
        /// </summary>
        public static T[] AsArray<T>(this IEnumerable<T> items)
        {
            if (items == null) return EmptyArray<T>.Instance;
            if (items is T[] array) return array;
            return items.ToArray();
        }

        /// <summary>
        /// The items cast to <typeparamref name="T"/>, as an array; an empty array for <c>null</c>.
        /// </summary>
        public static T[] CastToArray<T>(System.Collections.IEnumerable items)
        {
            if (items == null) return EmptyArray<T>.Instance;
            if (items is T[] array) return array;
            return items.Cast<T>().ToArray();
        }
    }
}
