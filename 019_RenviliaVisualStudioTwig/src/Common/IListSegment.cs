/*
 * Exposes a window of an existing list as an IList<T>, reading every item from the wrapped list at
 * _offset plus the index on each access, so later changes to the wrapped list show through the
 * segment. Writes of any kind throw NotSupportedException, which matches IsReadOnly being true.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Renvilia.VisualStudio.Twig.Common
{
    /// <summary>
    /// A read-only view of <c>count</c> items of a list from <c>offset</c>, without copying them.
    /// </summary>
    internal sealed class IListSegment<T> : IList<T>
    {
        private readonly IList<T> _list;
        private readonly int _offset;

        public IListSegment(IList<T> list, int offset, int count)
        {
            if (offset < 0 || count < 0 || offset + count > list.Count)
            {
                throw new ArgumentOutOfRangeException(nameof(count));
            }
            _list = list;
            _offset = offset;
            Count = count;
        }

        public int Count { get; }

        public bool IsReadOnly => true;

        public T this[int index]
        {
            get
            {
                // Casting to uint turns a negative index into a value above any Count, so one
                // comparison rejects both ends; index -1 becomes 4294967295 and fails.
                if ((uint)index >= (uint)Count)
                {
                    throw new ArgumentOutOfRangeException(nameof(index));
                }
                return _list[_offset + index];
            }
            set => throw new NotSupportedException();
        }

        /// <summary>
        /// Returns the position inside the segment, not in the wrapped list: with offset 3, a match
        /// at list index 5 gives 2.
        /// </summary>
        public int IndexOf(T item)
        {
            var comparer = EqualityComparer<T>.Default;
            for (int i = 0; i < Count; i++)
            {
                if (comparer.Equals(_list[_offset + i], item))
                {
                    return i;
                }
            }
            return -1;
        }

        public bool Contains(T item) => IndexOf(item) >= 0;

        /// <summary>
        /// Writes Count items from arrayIndex on; only the array's own bounds check stops an
        /// undersized target.
        /// </summary>
        public void CopyTo(T[] array, int arrayIndex)
        {
            for (int i = 0; i < Count; i++)
            {
                array[arrayIndex + i] = _list[_offset + i];
            }
        }

        public IEnumerator<T> GetEnumerator()
        {
            for (int i = 0; i < Count; i++)
            {
                yield return _list[_offset + i];
            }
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public void Insert(int index, T item) => throw new NotSupportedException();
        public void RemoveAt(int index) => throw new NotSupportedException();
        public void Add(T item) => throw new NotSupportedException();
        public void Clear() => throw new NotSupportedException();
        public bool Remove(T item) => throw new NotSupportedException();
    }
}
