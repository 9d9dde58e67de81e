/*
 * Joins arrays, spans, collections, or a list plus one trailing item into a single array, and
 * compares arrays element by element. The overloads share no state. The array overload may return
 * one of its inputs, while the span overloads always allocate a new array.
 */
using System;
using System.Collections.Generic;
using Renvilia.PHP.Syntax;

namespace PHP.VisualStudio.Language.Nodes
{
    public static class ArrayUtils<T>
    {
        public static T[] Empty { get { return EmptyArray<T>.Instance; } }

        public static T[] Concat(T[] a, T[] b)
        {
            // When one side is empty, the other array itself is returned rather than a copy, so
            // writing to the result also changes that input.
            if (b.Length == 0) return a;
            if (a.Length == 0) return b;
            var result_array = new T[a.Length + b.Length];
            Array.Copy(a, result_array, a.Length);
            Array.Copy(b, 0, result_array, a.Length, b.Length);
            return result_array;
        }
        public static T[] Concat(ICollection<T> a, ICollection<T> b)
        {
            var res = Empty;

            // A null collection counts as empty, so two nulls, or a combined Count of zero, give
            // Empty.
            if (a != null)
            {
                if (b != null)
                {
                    var count = a.Count + b.Count;
                    if (count != 0)
                    {
                        res = new T[count];
                        a.CopyTo(res, 0);
                        // The second collection starts at offset a.Count. For example, counts of 2
                        // and 3 fill slots 0–1 and then 2–4.
                        b.CopyTo(res, a.Count);
                    }
                }
                else
                {
                    res = a.ToArraySafe();
                }
            }
            else if (b != null)
            {
                res = b.ToArraySafe();
            }

            return res;
        }
        public static T[] Concat(ReadOnlySpan<T> array, T a)
        {
            var result_array = new T[array.Length + 1];
            array.CopyTo(result_array.AsSpan(0, array.Length));
            result_array[array.Length] = a;
            return result_array;
        }
        public static T[] Concat(ReadOnlySpan<T> a, ReadOnlySpan<T> b)
        {
            // ToArray copies, so the result never shares storage with either span.
            if (b.IsEmpty) return a.ToArray();
            if (a.IsEmpty) return b.ToArray();

            var array = new T[a.Length + b.Length];
            a.CopyTo(array.AsSpan(0, a.Length));
            b.CopyTo(array.AsSpan(a.Length));

            return array;
        }

        public static T[] Concat(List<T> list, T a)
        {

            var result = new T[list.Count + 1];
            list.CopyTo(result);
            result[list.Count] = a;
            return result;
        }

        public static bool Equals(T[] a, T[] b)
        {
            return Equals(a, b, EqualityComparer<T>.Default);
        }

        public static bool Equals(T[] a, T[] b, IEqualityComparer<T> comparer)
        {
            // The same reference, including both null, is equal without comparing elements.
            if (a != b)
            {
                if (a == null || b == null)
                    return false;

                if (a.Length != b.Length)
                    return false;

                for (var i = 0; i < a.Length; i++)
                {
                    if (!comparer.Equals(a[i], b[i]))
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        public static T LastOrDefault(T[] arr)
        {
            var c = arr.Length;
            // For [4, 7], c is 2 and arr[1], which is 7, is returned. An empty array gives
            // default(T).
            return c == 0 ? default(T) : arr[c - 1];
        }
    }
}
