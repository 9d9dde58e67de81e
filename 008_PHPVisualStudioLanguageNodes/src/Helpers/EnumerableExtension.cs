using System.Linq;
using System.Text;
using PHP.VisualStudio.Language.Nodes.Helpers;

namespace System.Collections.Generic
{
    /// <summary>
    /// Helpers for enumerations that tolerate <c>null</c> and avoid copying.
    /// </summary>
    internal static class EnumerableExtension
    {
        /// <summary>
        /// Whether the enumeration is known to be empty without enumerating it: <c>null</c> or an empty collection.
        /// </summary>
        public static bool IsEmptyForSure<T>(this IEnumerable<T> items)
        {
            return items == null
                || (items is ICollection<T> collection && collection.Count == 0)
                || (items is IReadOnlyCollection<T> readOnly && readOnly.Count == 0);
        }

        /// <summary>
        /// Concatenates two enumerations, either of which may be <c>null</c>; an enumeration that is empty for sure is not kept.
        /// </summary>
        public static IEnumerable<T> ConcatSafe<T>(this IEnumerable<T> first, IEnumerable<T> second)
        {
            if (second.IsEmptyForSure())
            {
                return first ?? Enumerable.Empty<T>();
            }

            if (first.IsEmptyForSure())
            {
                return second;
            }

            var result = first as ConcatEnumerator<T> ?? (ConcatEnumerator<T>)new ConcatEnumerator<T>().AppendEnumerable(first);
            return result.AppendEnumerable(second);
        }

        /// <summary>
        /// Copies the items into a new array; <c>null</c> gives an empty array.
        /// </summary>
        public static T[] ToArraySafe<T>(this IEnumerable<T> items)
        {
            if (items == null)
            {
                return Renvilia.PHP.Syntax.EmptyArray<T>.Instance;
            }

            if (items is ICollection<T> collection)
            {
                if (collection.Count == 0)
                {
                    return Renvilia.PHP.Syntax.EmptyArray<T>.Instance;
                }

                var array = new T[collection.Count];
                collection.CopyTo(array, 0);
                return array;
            }

            return items.ToArray();
        }

        /// <summary>
        /// Maps each item into a new array; <c>null</c> gives an empty array.
        /// </summary>
        public static TResult[] SelectToArray<T, TResult>(this IEnumerable<T> items, Func<T, TResult> selector)
        {
            var source = items.ToArraySafe();
            if (source.Length == 0)
            {
                return Renvilia.PHP.Syntax.EmptyArray<TResult>.Instance;
            }

            var result = new TResult[source.Length];
            for (int i = 0; i < result.Length; i++)
            {
                result[i] = selector(source[i]);
            }

            return result;
        }

        /// <summary>
        /// Maps each item and keeps the results that satisfy <paramref name="predicate"/>; <c>null</c> gives an empty array.
        /// </summary>
        public static TResult[] SelectToArray<T, TResult>(this IEnumerable<T> items, Func<T, TResult> selector, Func<TResult, bool> predicate)
        {
            var result = new List<TResult>();
            foreach (var item in items ?? Enumerable.Empty<T>())
            {
                var value = selector(item);
                if (predicate(value)) result.Add(value);
            }

            return result.Count == 0 ? Renvilia.PHP.Syntax.EmptyArray<TResult>.Instance : result.ToArray();
        }

        /// <summary>
        /// Maps each item of the span into a new array.
        /// </summary>
        public static TResult[] SelectToArray<T, TResult>(this ReadOnlySpan<T> items, Func<T, TResult> selector)
        {
            if (items.IsEmpty)
            {
                return Renvilia.PHP.Syntax.EmptyArray<TResult>.Instance;
            }

            var result = new TResult[items.Length];
            for (int i = 0; i < result.Length; i++)
            {
                result[i] = selector(items[i]);
            }

            return result;
        }

        /// <summary>
        /// Maps each item with a selector that takes a state argument, into a new array.
        /// </summary>
        public static TResult[] SelectToArray<T, TState, TResult>(this IReadOnlyList<T> items, Func<T, TState, TResult> selector, TState state)
        {
            if (items == null || items.Count == 0)
            {
                return Renvilia.PHP.Syntax.EmptyArray<TResult>.Instance;
            }

            var result = new TResult[items.Count];
            for (int i = 0; i < result.Length; i++)
            {
                result[i] = selector(items[i], state);
            }

            return result;
        }

        /// <summary>
        /// The items of type <typeparamref name="TResult"/>, in a new array.
        /// </summary>
        public static TResult[] OfTypeToArray<T, TResult>(this IEnumerable<T> items) where TResult : T
        {
            if (items.IsEmptyForSure())
            {
                return Renvilia.PHP.Syntax.EmptyArray<TResult>.Instance;
            }

            var result = items.OfType<TResult>().ToArray();
            return result.Length != 0 ? result : Renvilia.PHP.Syntax.EmptyArray<TResult>.Instance;
        }

        /// <summary>
        /// Maps each item with a selector that takes a state argument and keeps the results matching <paramref name="predicate"/>, in a new array.
        /// </summary>
        public static TResult[] SelectWhereToArray<T, TState, TResult>(this IReadOnlyList<T> items, Func<T, TState, TResult> selector, TState state, Func<TResult, bool> predicate)
        {
            if (items == null || items.Count == 0)
            {
                return Renvilia.PHP.Syntax.EmptyArray<TResult>.Instance;
            }

            var result = new List<TResult>(items.Count);
            for (int i = 0; i < items.Count; i++)
            {
                var value = selector(items[i], state);
                if (predicate(value))
                {
                    result.Add(value);
                }
            }

            return result.Count != 0 ? result.ToArray() : Renvilia.PHP.Syntax.EmptyArray<TResult>.Instance;
        }

        /// <summary>
        /// Pushes the items in their order.
        /// </summary>
        public static void PushRange<T>(this Stack<T> stack, IEnumerable<T> items)
        {
            if (items != null)
            {
                foreach (var item in items)
                {
                    stack.Push(item);
                }
            }
        }

        /// <summary>
        /// Appends the values separated by <paramref name="separator"/>.
        /// </summary>
        public static StringBuilder AppendJoin<T>(this StringBuilder sb, string separator, IEnumerable<T> values)
        {
            bool first = true;
            foreach (var value in values)
            {
                if (!first) sb.Append(separator);
                sb.Append(value);
                first = false;
            }

            return sb;
        }

        /// <summary>
        /// Appends the values, each preceded by <paramref name="prefix"/>, separated by <paramref name="separator"/>.
        /// </summary>
        public static StringBuilder AppendJoin<T>(this StringBuilder sb, char separator, string prefix, IEnumerable<T> values)
        {
            bool first = true;
            foreach (var value in values)
            {
                if (!first) sb.Append(separator);
                sb.Append(prefix).Append(value);
                first = false;
            }

            return sb;
        }

        /// <summary>
        /// The items that are not <c>null</c>.
        /// </summary>
        public static IEnumerable<T> WhereNotNull<T>(this IEnumerable<T?> source) where T : class
        {
            foreach (var item in source)
            {
                if (item != null) yield return item;
            }
        }

        /// <summary>
        /// Calls <paramref name="action"/> for every item.
        /// </summary>
        public static void ForEach<T>(this IEnumerable<T> source, Action<T> action)
        {
            foreach (var item in source)
            {
                action(item);
            }
        }

        /// <summary>
        /// Makes the collection hold the given items: removes the ones no longer there and adds the new ones,
        /// so observers are notified only of the changes.
        /// </summary>
        public static void UpdateList<T>(this System.Collections.ObjectModel.ObservableCollection<T> list, IEnumerable<T> items)
        {
            var newitems = items as ICollection<T> ?? items.ToList();

            for (int i = list.Count - 1; i >= 0; i--)
            {
                if (!newitems.Contains(list[i])) list.RemoveAt(i);
            }

            foreach (var item in newitems)
            {
                if (!list.Contains(item)) list.Add(item);
            }
        }
    }
}
