/*
 * Holds either one item or an array of items in a single object field, so a group of one needs no
 * array allocation. Callers check the form with IsArray or IsSingle, copy the items out with
 * AddTo, or take the first item. ToMultiDictionary builds such values by grouping an array by key.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PHP.VisualStudio.Language.Nodes.Helpers
{
	/// <summary>
	/// Reference to a single item or array.
	/// </summary>
	/// <typeparam name="T">Item type.</typeparam>
	/// <remarks>Stored object is either <c>T</c> or an array <c>T[]</c>.</remarks>
	public readonly struct ArrayOrSingle<T>
    {
        /// <summary>
        /// Holds a T, a T[], or null for a default instance, and nothing else.
        /// </summary>
        readonly object _obj;

        public ArrayOrSingle(T value) { _obj = value; }
        public ArrayOrSingle(T[] value) { _obj = value; }
        public object Value => _obj;

        public bool IsArray => _obj is T[];
        public bool IsSingle => _obj is T;

        public void AddTo(List<T> list)
        {
            // A default struct holds null and adds nothing.
            if (_obj != null)
            {
                if (_obj is T single) list.Add(single);
                else list.AddRange((T[])_obj);
            }
        }

        public T FirstOrDefault
        {
            get
            {
                if (_obj == null) return default;
                if (_obj is T single) return single;
                // An empty array gives default(T).
                return ((IEnumerable<T>)_obj).FirstOrDefault();
            }
        }

        /// <summary>
        /// Groups items by <paramref name="keyfunc"/> using the given <paramref name="comparer"/>.
        /// </summary>
        public static Dictionary<TKey, ArrayOrSingle<T>> ToMultiDictionary<TKey>(T[] items, Func<T, TKey> keyfunc, IEqualityComparer<TKey> comparer)
        {
            // The first pass stores the lone item for a new key and switches to a List only on the
            // second hit, so a key seen once costs no list. For example, items a, b, c with keys
            // 1, 2, 1 give 1→[a,c] and 2→b, with items kept in input order.
            var groupsRaw = new Dictionary<TKey, object>(items.Length, comparer);
            for (int i = 0; i < items.Length; i++)
            {
                var item = items[i];
                var key = keyfunc(item);
                if (groupsRaw.TryGetValue(key, out var existing))
                {
                    if (existing is T first)
                    {
                        groupsRaw[key] = new List<T>(2) { first, item };
                    }
                    else
                    {
                        ((List<T>)existing).Add(item);
                    }
                }
                else
                {
                    groupsRaw[key] = item;
                }
            }

            var groups = new Dictionary<TKey, ArrayOrSingle<T>>(groupsRaw.Count, comparer);
            foreach (var pair in groupsRaw)
            {
                if (pair.Value is T single) groups[pair.Key] = new ArrayOrSingle<T>(single);
                else groups[pair.Key] = new ArrayOrSingle<T>(((List<T>)pair.Value).ToArray());
            }

            return groups;
        }
    }
}
