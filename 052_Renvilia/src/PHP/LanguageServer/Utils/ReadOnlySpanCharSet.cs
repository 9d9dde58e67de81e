using Renvilia.PHP.Syntax;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

#nullable enable

namespace Renvilia.PHP.LanguageServer.Utils
{
    /// <summary>
    /// Set of strings grouped into buckets by hash under Comparison, so a span can be looked up
    /// without first allocating a string.
    /// </summary>
    internal class ReadOnlySpanCharSet
    {
        public StringComparison Comparison { get; }

        /// <summary>
        /// Each bucket holds the strings sharing one hash code; null slots are free and get reused
        /// by TryAdd.
        /// </summary>
        readonly ConcurrentDictionary<int, string?[]> _buckets = new ConcurrentDictionary<int, string?[]>();

        public ReadOnlySpanCharSet(StringComparison comparison)
        {
            this.Comparison = comparison;
        }

        /// <summary>
        /// Adds or updates multiple values from the specified collection.
        /// </summary>
        /// <param name="values">The collection of values to add or update in the map. Can be null.</param>
        /// <returns>The number of values that were added or successfully updated in the map.</returns>
        /// <remarks>Thread-safety should be implemented by the caller.</remarks>
        public int TryAddRange(IEnumerable<string> values)
        {
            int count = 0;
            if (values != null)
            {
                if (values is IList<string> list)
                {
                    // avoid enumerator allocation, list is then accessed multiple times: OK
                    for (int i = 0; i < list.Count; i++)
                    {
                        if (TryAdd(list[i].AsSpan()))
                        {
                            count++;
                        }
                    }
                }
                else
                {
                    // foreach enumeration
                    foreach (var value in values)
                    {
                        if (TryAdd(value.AsSpan()))
                        {
                            count++;
                        }
                    }
                }
            }

            return count;
        }

        /// <summary>
        /// Must use the same Comparison as the equality checks, otherwise equal strings could land
        /// in different buckets.
        /// </summary>
        public int GetHashCode(ReadOnlySpan<char> str)
        {
            return string.GetHashCode(str, this.Comparison);
        }

        public void Clear()
        {
            _buckets.Clear();
        }

        /// <summary>
        /// On success, bucket and j point to the matching slot; on failure, bucket is null and j is
        /// -1.
        /// </summary>
        bool TryGetSlot(ReadOnlySpan<char> str, [NotNullWhen(true)] out string?[]? bucket, out int j)
        {
            if (_buckets.TryGetValue(GetHashCode(str), out bucket))
            {
                for (int i = 0; i < bucket.Length; i++)
                {
                    var value = bucket[i];
                    if (value != null && str.Equals(value.AsSpan(), this.Comparison))
                    {
                        j = i;
                        return true;
                    }
                }
            }

            bucket = null;
            j = -1;
            return false;
        }

        /// <summary>
        /// Determines whether the array contains a specified span of characters.
        /// </summary>
        public bool Contains(ReadOnlySpan<char> str)
        {
            return TryGetSlot(str, out _, out _);
        }

        /// <summary>
        /// Attempts to add a new string representation of the specified span to the collection.
        /// </summary>
        /// <param name="str">The span of characters to be converted to a string and added.</param>
        /// <returns><c>true</c> if the string was successfully added; otherwise, <c>false</c>.</returns>
        /// <remarks>Thread-safety should be implemented by the caller.</remarks>
        public bool TryAdd(ReadOnlySpan<char> str)
        {
            // A new hash gets a one-slot bucket; an existing bucket grows by one slot only when it
            // has no free slot, so a slot is always free afterwards unless another thread fills it
            // first.
            var bucket = _buckets.AddOrUpdate(
                GetHashCode(str),
                _ => new string?[1],
                (_hash, _old) => Array.IndexOf(_old, null) < 0 ? ArrayUtils.Concat<string?>(_old, (string?)null) : _old); // grow bucket, O(N)!

            // Starts at 0 and only moves to free slots, so the check below always holds; a
            // duplicate returns false before any slot is written.
            int nullIndex = 0;
            for (int i = 0; i < bucket.Length; i++)
            {
                var value = bucket[i];
                if (value == null)
                {
                    nullIndex = i;
                }
                else
                {
                    if (str.Equals(value.AsSpan(), this.Comparison))
                    {
                        return false;
                    }
                }
            }

            if (nullIndex >= 0)
            {
                // The span is copied into a new string so the set never holds on to the caller's
                // buffer.
                bucket[nullIndex] = str.ToString();
                return true;
            }

            throw new InvalidOperationException("thread unsafe");
        }
    }
}
