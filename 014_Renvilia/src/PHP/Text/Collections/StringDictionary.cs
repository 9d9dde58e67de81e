/*
 * Stores string keys with a per-entry StringComparison, grouping them into small arrays keyed by a
 * case-insensitive hash so keys differing only in case share one array. Add writes under a lock on
 * the inner dictionary, fills the first empty slot or grows the array, and raises the recorded
 * maximum key length. TryGetValue reads without that lock: it rejects keys longer than that
 * maximum, then scans the matching array using each stored entry's own comparison. Count, Keys and
 * enumeration walk every array and take only filled slots.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Renvilia.PHP.Text.Collections
{
    /// <summary>
    /// String dictionary with per-key string comparison.
    /// Thread safe.
    /// </summary>
    public partial class StringDictionary<TValue> : IDictionary<string, TValue>
    {
        /// <summary>
        /// A default Entry has a null key, so unused array slots read as invalid without any
        /// separate flag.
        /// </summary>
        readonly struct Entry
        {
            public readonly string key;
            public readonly TValue value;
            public readonly StringComparison comparison;

            public bool IsValid => key != null;

            public Entry(string key, TValue value, StringComparison comparison)
            {
                this.key = key;
                this.value = value;
                this.comparison = comparison;
            }

            /// <summary>
            /// Matching uses the stored entry's comparison, not the caller's, so an Ordinal entry
            /// rejects a lookup that differs only in case.
            /// </summary>
            public bool Equals(ReadOnlySpan<char> a) => a.Equals(key.AsSpan(), comparison);

            /// <summary>
            /// Returns the highest filled index at or above start, or -1 if none; Count relies on
            /// filled slots forming a prefix.
            /// </summary>
            public static int FindLast(Entry[] list, int start)
            {
                for (int i = list.Length - 1; i >= start; i--)
                    if (list[i].IsValid)
                        return i;

                return -1;
            }
        }

        /// <summary>
        /// Maps a case-insensitive hash to an array of entries whose tail may be unfilled.
        /// </summary>
        readonly ConcurrentDictionary<int, Entry[]> _dict = new ConcurrentDictionary<int, Entry[]>(concurrencyLevel: 1, capacity: 1);

        /// <summary>
        /// The length of longest known, registered key. Updated in real time.
        /// </summary>
        int _maxKeyLength = -1;

        static int GetHashCodeOrdinalIgnoreCase(ReadOnlySpan<char> a)
        {
            // netstandard2.0 has no span overload of string.GetHashCode; upper-casing each character
            // matches what OrdinalIgnoreCase compares.
            int hash = 0;
            // Example: "ab" gives 65, then 65*31+66 = 2081, and "AB" gives the same 2081.
            foreach (var c in a) hash = unchecked(hash * 31 + char.ToUpperInvariant(c));
            return hash;
        }

        public bool TryGetValue(ReadOnlySpan<char> key, out TValue value)
        {
            // Example: if the longest stored key has 5 chars, a 7-char lookup returns false
            // without hashing; while empty, the -1 start rejects even a zero-length key.
            if (key.Length <= _maxKeyLength)
            {
                var hash = GetHashCodeOrdinalIgnoreCase(key);

                // collision list
                if (_dict.TryGetValue(hash, out var list))
                {
                    for (int i = 0; i < list.Length; i++)
                    {
                        ref readonly Entry entry = ref list[i];
                        if (entry.Equals(key))
                        {
                            value = entry.value;
                            return true;
                        }
                    }
                }
            }

            value = default;
            return false;
        }

        bool Add(ReadOnlySpan<char> key, TValue value, bool overwrite = false) => Add(key, _comparison, value, overwrite);

        /// <summary>
        /// Returns false only when an equal key exists and overwrite is off; the public Add turns
        /// that into an exception.
        /// </summary>
        bool Add(ReadOnlySpan<char> key, StringComparison comparison, TValue value, bool overwrite = false)
        {
            lock (_dict)
            {
            // Raised before any duplicate check, so a rejected Add can still raise the maximum.
            _maxKeyLength = Math.Max(_maxKeyLength, key.Length);

            var hash = GetHashCodeOrdinalIgnoreCase(key);

            if (_dict.TryGetValue(hash, out var list))
            {
                // __collision_list__
                for (int i = 0; i < list.Length; i++)
                {
                    ref Entry entry = ref list[i];

                    // Slots fill from the front and the scan stops at the first empty one, which
                    // keeps filled entries contiguous.
                    if (entry.IsValid == false)
                    {
                        // assign to empty space
                        entry = new Entry(key.ToString(), value, comparison);
                        return true;
                    }

                    if (entry.Equals(key))
                    {
                        if (overwrite)
                        {
                            // Keeps the stored key string but takes the new comparison and value.
                            entry = new Entry(entry.key, value, comparison);
                            return true;
                        }

                        return false;
                    }
                }

                // extend the list
                var p = list.Length;
                // Example: a full array of 2 grows to 6 with the new entry at index 2, and 6 grows
                // to 14.
                Array.Resize(ref list, (list.Length + 1) * 2);

                list[p] = new Entry(key.ToString(), value, comparison);
                // Array.Resize made a new array, so it must be stored back under the hash.
                _dict[hash] = list;
                return true;
            }
            else
            {
                // create list
                _dict[hash] = list = new Entry[2];
                // New arrays start with two slots, leaving room for one colliding key before
                // growth.
                list[0] = new Entry(key.ToString(), value, comparison);
                return true;
            }
            }
        }

        public TValue this[string key]
        {
            get => TryGetValue(key, out var value) ? value : throw new KeyNotFoundException(key);
            // Uses the default comparison and replaces the value of an equal key instead of
            // failing.
            set => Add(key.AsSpan(), value, overwrite: true);
        }

        public ICollection<string> Keys
        {
            get
            {
                // Capacity is the number of hash buckets, which can be fewer than the keys.
                var list = new List<string>(_dict.Count);
                foreach (var slot in _dict)
                {
                    var a = slot.Value;
                    for (int i = 0; i < a.Length; i++)
                    {
                        var entry = a[i];
                        if (entry.IsValid)
                            list.Add(entry.key);
                    }
                }
                return list;
            }
        }

        public int Count
        {
            get
            {
                int plus = 0;
                foreach (var slot in _dict)
                {
                    var a = slot.Value;
                    // Adding last+1 counts the filled prefix; an array with no filled slot adds 0.
                    int last = Entry.FindLast(a, 0);
                    plus += last + 1;
                }

                return plus;
            }
        }

        public bool IsReadOnly => false;

        public void Add(string key, TValue value) => Add(key, _comparison, value);
        public void Add(string key, StringComparison comparison, TValue value)
        {
            // A duplicate under the stored entry's comparison leaves the dictionary unchanged and
            // throws.
            if (false == Add(key.AsSpan(), comparison, value))
            {
                throw new ArgumentException();
            }
        }

        public void Add(KeyValuePair<string, TValue> item) => Add(item.Key, item.Value);

        /// <summary>
        /// Resetting the maximum lets lookups fail fast again until the next Add.
        /// </summary>
        public void Clear() { _dict.Clear(); _maxKeyLength = -1; }

        /// <summary>
        /// The key must match and the value must also be equal under the default equality comparer.
        /// </summary>
        public bool Contains(KeyValuePair<string, TValue> item) => TryGetValue(item.Key, out var value) && EqualityComparer<TValue>.Default.Equals(item.Value, value);
        public bool ContainsKey(string key) => TryGetValue(key, out _);

        /// <summary>
        /// Writes pairs consecutively from arrayIndex in enumeration order.
        /// </summary>
        public void CopyTo(KeyValuePair<string, TValue>[] array, int arrayIndex)
        {
            foreach (var pair in this)
            {
                array[arrayIndex++] = pair;
            }
        }

        /// <summary>
        /// Lazy: yields filled slots bucket by bucket, in insertion order within each bucket.
        /// </summary>
        public IEnumerator<KeyValuePair<string, TValue>> GetEnumerator()
        {
            foreach (var slot in _dict)
            {
                var a = slot.Value;
                for (int i = 0; i < a.Length; i++)
                {
                    var entry = a[i];
                    if (entry.IsValid)
                        yield return new KeyValuePair<string, TValue>(entry.key, entry.value);
                }
            }
        }

        public bool TryGetValue(string key, out TValue value)
        {
            // A null key yields false and default instead of an exception.
            if (key != null)
            {
                return TryGetValue(key.AsSpan(), out value);
            }
            else
            {
                value = default;
                return false;
            }
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
