using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Renvilia.PHP.Formatter.Visitor;
using Renvilia.PHP.Text;
using Renvilia.PHP.Syntax.Ast;

namespace Renvilia.PHP.Formatter.Helpers
{
    static class Extensions
    {
        /// <summary>
        /// Custom extension that adds only when the key is absent and never overwrites.
        /// </summary>
        public static bool TryAdd<TKey, TValue>(this Dictionary<TKey, TValue> dict, TKey key, TValue value)
        {
            if (dict.ContainsKey(key))
            {
                return false;
            }
            else
            {
                dict[key] = value;
                return true;
            }
        }

        public static int IndexOf<T>(this T[] arr, T value) => Array.IndexOf(arr, value);

        /// <summary>
        /// A null sequence returns -1 instead of throwing. Uses object.Equals, so null matches
        /// null.
        /// </summary>
        public static int IndexOf<T>(this IEnumerable<T> enumerable, T value)
        {
            if (enumerable != null)
            {
                var index = -1;
                foreach (var item in enumerable)
                {
                    index++;
                    if (Equals(item, value))
                        return index;
                }
            }

            return -1;
        }

        public static bool Any<T>(this T[] arr, Func<T, bool> predicate)
        {
            for (int i = 0; i < arr.Length; i++) if (predicate(arr[i])) return true;
            return false;
        }

        /// <summary>
        /// Count how many times there is an individual <paramref name="ch"/>.
        /// </summary>
        public static int Count(this ReadOnlySpan<char> text, char ch)
        {
            int count = 0;
            var remaining = text;
            while (true)
            {
                // Uses the vectorized span IndexOf, then slices past each match, e.g. "a\nb\n"
                // gives 2.
                int i = remaining.IndexOf(ch);
                if (i < 0)
                {
                    break;
                }

                count++;
                remaining = remaining.Slice(i + 1);
            }

            return count;
        }

        public static int Count<T>(this ScopeStack<T> scope, Func<T, bool> predicate)
        {
            int count = 0;
            foreach (var context in scope)
            {
                if (predicate(context))
                {
                    count++;
                }
            }
            return count;
        }

        public static bool All<T>(this T[] arr, Func<T, bool> predicate)
        {
            if (arr == null) throw new ArgumentNullException(nameof(arr));

            for (int i = 0; i < arr.Length; i++) if (!predicate(arr[i])) return false;
            return true;
        }

        /// <summary>
        /// Gets last non-null item in given collection.
        /// </summary>
        public static bool TryGetLastNotNull<T>(this IReadOnlyList<T> list, out T value) where T : class
        {
            // Scans from the end, so the last non-null item is found without walking the whole
            // list.
            for (int i = list.Count - 1; i >= 0; i--)
            {
                if ((value = list[i]) != null)
                    return true;
            }

            value = null;
            return false;
        }

        /// <summary>Determines whether the span of any element of a list contains the given position.</summary>
        /// <param name="list">A sequence that has elements.</param>
        /// <returns>
        /// <c>true</c> if the span of any non-null element in the list contains <paramref name="position"/>; otherwise, <c>false</c>.</returns>
        public static bool AnyContains<T>(this IReadOnlyList<T> list, Span position) where T : class, ILangElement
        {
            if (list == null) throw new ArgumentNullException(nameof(list));

            for (int i = 0; i < list.Count; i++)
            {
                var item = list[i];
                if (item != null)
                {
                    if (item.Span.Contains(position)) return true;
                }
            }

            // Failed to find an item that satisfies the condition.
            return false;
        }

        /// <summary>Gets a string of <paramref name="count"/> spaces; empty for zero or a negative count.</summary>
        public static string SpaceString(this int count) => count > 0 ? new string(' ', count) : string.Empty;

        /// <summary>
        /// Whether <paramref name="node"/> is the key of an item of the array initializer; <paramref name="index"/> is the position of that item.
        /// </summary>
        public static bool ContainsIndex(this ArrayEx arr, IAstNode node, out int index)
        {
            var items = arr.Items;
            for (index = 0; index < items.Length; index++)
            {
                if (node != null && items[index]?.Index == node)
                {
                    return true;
                }
            }

            index = -1;
            return false;
        }
    }
}
