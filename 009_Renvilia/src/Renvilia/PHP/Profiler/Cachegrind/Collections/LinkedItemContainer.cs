using System;
using System.Collections.Generic;
using System.Threading;

namespace Renvilia.PHP.Profiler.Cachegrind.Collections
{
    /// <summary>
    /// Represents single item stored within <see cref="LinkedItemContainer{T}"/>.
    /// </summary>
    struct LinkedItem<T>
    {
        public T value;
        /// <summary>
        /// Index of the next item in the same chain, or -1 at the end.
        /// </summary>
        internal int next;
    }

    /// <summary>
    /// Container of <see langword="struct"/> items where each item has reference to the next item.
    /// </summary>
    public class LinkedItemContainer<T> : ILinkedItemContainer<T>
    {
        /// <summary>Gets item at given <paramref name="idx"/>.</summary>
        public bool TryGetItem(int idx, out int next, out T value)
        {
            var c = items;
            if (idx >= 0 && idx < c.Length)
            {
                var chain = c[idx];
                next = chain.next;
                value = chain.value;
                return true;
            }
            else
            {
                next = END_INDEX;
                value = default(T);
                return false;
            }
        }

        /// <summary>Trims the array to contain only needed items.</summary>
        public void TrimExcess()
        {
            if (last_index + 1 < items.Length)
            {
                Array.Resize(ref items, last_index + 1);
            }
        }

        /// <summary>
        /// Starting empty lets EnsureArray resize without a null check.
        /// </summary>
        LinkedItem<T>[] items = Array.Empty<LinkedItem<T>>(); // Has to be initialized by Empty collection to always return valid instance from the EnsureArray method

        /// <summary>
        /// The end index.
        /// </summary>
        const int END_INDEX = -1;

        /// <summary>
        /// Last allocated index, the end of chain.
        /// </summary>
        int last_index = -1;

        LinkedItem<T>[] EnsureArray(int size)
        {
            if (size < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(size));
            }

            if (size > items.Length)
            {
                // Doubling keeps appends amortised; the +1 means a request for size 1 on an empty
                // array allocates 4.
                Array.Resize(ref this.items, (size + 1) * 2); // +1 to prevent from 0
            }

            return this.items;
        }

        public LinkedItemContainer() { }

        /// <summary>
        /// Creates a new chained item without assigning any.
        /// </summary>
        /// <returns>The index pointing to the newly created chained item.</returns>
        public int NewItem(T value) => PrependItem(value, END_INDEX);

        /// <summary>
        /// Prepends a new chain item, assigns <paramref name="value"/> to it, and links it to <paramref name="head_index"/>.
        /// </summary>
        /// <param name="value">Value to be assigned.</param>
        /// <param name="head_index">Index of item at the start of the chain that should be linked to the newly created index.</param>
        public int PrependItem(T value, int head_index = END_INDEX)
        {
            // The increment is atomic, but the resize and store that follow are not, so concurrent
            // prepends are not supported.
            var idx = Interlocked.Increment(ref last_index);
            // idx+1 is the number of slots needed for index idx to be valid.
            var items = EnsureArray(idx + 1);
            items[idx] = new LinkedItem<T>
            {
                value = value,
                next = head_index,
            };

            // The returned index becomes the new head; the previous head stays reachable through
            // next.
            return idx;
        }

        /// <summary>
        /// Reverses the order of the items in the chain.
        /// </summary>
        /// <param name="head_index">Index pointing to the head of the chain just to return as a starting point.</param>
        public int Reverse(int head_index)
        {
            // Rewrites links in place, so any other head still pointing into this chain sees the
            // changed order.
            int reversed_listhead = END_INDEX;

            int curr = head_index;
            while (curr != END_INDEX)
            {
                // next must be read before it is overwritten.
                var next = this.items[curr].next;

                // NOTE: NON ATOMIC BUT DEPENDENT ON THE CONTAINER WE ARE WORKING WITH                                     
                this.items[curr].next = reversed_listhead; // curr.next = reversed_listhead
                reversed_listhead = curr; // reversed_listhead = curr

                curr = next;
            }

            return reversed_listhead;
        }

        /// <summary>
        /// An empty chain is a head of -1 and yields nothing; an out-of-range head throws.
        /// </summary>
        public IEnumerable<T> Enumerate(int head_index)
        {
            int idx = head_index;
            while (idx != END_INDEX)
            {
                yield return items[idx].value;
                idx = items[idx].next;
            }
        }

        /// <summary>
        /// Counts the number of items in the chained list. Expensive operation.
        /// </summary>
        public int Count(int head_index)
        {
            int count = 0;
            int idx = head_index;
            while (idx != END_INDEX)
            {
                count++;
                idx = items[idx].next;
            }
            return count;
        }
    }

    /// <summary>
    /// FOR INTERNAL USE ONLY.
    /// </summary>
    public interface ILinkedItemContainer<T>
    {
        /// <summary>Enumerates the items within the list given its head's index.</summary>
        IEnumerable<T> Enumerate(int head_index);
    }
}
