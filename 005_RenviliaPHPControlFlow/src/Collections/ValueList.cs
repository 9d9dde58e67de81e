using System;
using System.Collections;
using System.Collections.Generic;

namespace Renvilia.PHP.ControlFlow.Collections
{
    /// <summary>
    /// A growable list kept in a value type: an array and a count, with no allocation until the
    /// first item is added. <c>default</c> is an uninitialized list (<see cref="IsDefault"/>) that
    /// behaves as empty.
    /// </summary>
    /// <remarks>
    /// Being a mutable struct, the list must be kept in a field, a local or passed by <c>ref</c>;
    /// a copy does not see items added to the original once the array grows.
    /// </remarks>
    public struct ValueList<T> : IEnumerable<T>
    {
        T[] _items;
        int _count;

        /// <summary>
        /// An empty list that is not <see cref="IsDefault"/>.
        /// </summary>
        public static ValueList<T> Empty => new ValueList<T>(Syntax.EmptyArray<T>.Instance, 0);

        /// <summary>
        /// Creates an empty list with room for <paramref name="capacity"/> items.
        /// </summary>
        public ValueList(int capacity)
        {
            if (capacity < 0) throw new ArgumentOutOfRangeException(nameof(capacity));

            _items = capacity == 0 ? Syntax.EmptyArray<T>.Instance : new T[capacity];
            _count = 0;
        }

        /// <summary>
        /// Wraps the first <paramref name="count"/> items of <paramref name="array"/>; the array is
        /// not copied.
        /// </summary>
        public ValueList(T[] array, int count)
        {
            if (array == null) throw new ArgumentNullException(nameof(array));
            if (count < 0 || count > array.Length) throw new ArgumentOutOfRangeException(nameof(count));

            _items = array;
            _count = count;
        }

        /// <summary>
        /// Creates a list with the items of <paramref name="items"/>.
        /// </summary>
        public ValueList(IEnumerable<T> items)
        {
            _items = null;
            _count = 0;
            AddRange(items);
        }

        /// <summary>
        /// Whether the list was never initialized (<c>default</c>).
        /// </summary>
        public bool IsDefault => _items == null;

        /// <summary>
        /// Number of items.
        /// </summary>
        public int Count => _count;

        /// <summary>
        /// Whether there are no items.
        /// </summary>
        public bool IsEmpty => _count == 0;

        public T this[int index]
        {
            get
            {
                if ((uint)index >= (uint)_count) throw new ArgumentOutOfRangeException(nameof(index));
                return _items[index];
            }
            set
            {
                if ((uint)index >= (uint)_count) throw new ArgumentOutOfRangeException(nameof(index));
                _items[index] = value;
            }
        }

        void EnsureCapacity(int capacity)
        {
            if (_items == null || _items.Length < capacity)
            {
                var newsize = Math.Max(capacity, _items == null || _items.Length == 0 ? 4 : _items.Length * 2);
                var newitems = new T[newsize];
                if (_count != 0)
                {
                    Array.Copy(_items, newitems, _count);
                }

                _items = newitems;
            }
        }

        public void Add(T item)
        {
            EnsureCapacity(_count + 1);
            _items[_count++] = item;
        }

        public void AddRange(IEnumerable<T> items)
        {
            if (items == null)
            {
                return;
            }

            if (items is ICollection<T> collection)
            {
                if (collection.Count != 0)
                {
                    EnsureCapacity(_count + collection.Count);
                    collection.CopyTo(_items, _count);
                    _count += collection.Count;
                }
            }
            else
            {
                foreach (var item in items)
                {
                    Add(item);
                }
            }
        }

        public void Insert(int index, T item)
        {
            if ((uint)index > (uint)_count) throw new ArgumentOutOfRangeException(nameof(index));

            EnsureCapacity(_count + 1);
            if (index < _count)
            {
                Array.Copy(_items, index, _items, index + 1, _count - index);
            }

            _items[index] = item;
            _count++;
        }

        public void RemoveAt(int index) => RemoveAt(index, out _);

        /// <summary>
        /// Removes the item at <paramref name="index"/> and gives it back in <paramref name="removed"/>.
        /// </summary>
        public void RemoveAt(int index, out T removed)
        {
            if ((uint)index >= (uint)_count) throw new ArgumentOutOfRangeException(nameof(index));

            removed = _items[index];
            _count--;
            if (index < _count)
            {
                Array.Copy(_items, index + 1, _items, index, _count - index);
            }

            _items[_count] = default;
        }

        /// <summary>
        /// Removes all items; the list keeps its array (and stays initialized when it was).
        /// </summary>
        public void Clear()
        {
            if (_count != 0)
            {
                Array.Clear(_items, 0, _count);
                _count = 0;
            }
        }

        public int IndexOf(T item) => _count == 0 ? -1 : Array.IndexOf(_items, item, 0, _count);

        public bool Contains(T item) => IndexOf(item) >= 0;

        public void Sort() => Sort(Comparer<T>.Default);

        public void Sort(IComparer<T> comparer)
        {
            if (_count > 1)
            {
                Array.Sort(_items, 0, _count, comparer);
            }
        }

        public void Sort(Comparison<T> comparison)
        {
            if (comparison == null) throw new ArgumentNullException(nameof(comparison));
            Sort(Comparer<T>.Create(comparison));
        }

        /// <summary>
        /// The items as a span over the list's own array.
        /// </summary>
        public ReadOnlySpan<T> AsSpan() => _count == 0 ? ReadOnlySpan<T>.Empty : new ReadOnlySpan<T>(_items, 0, _count);

        /// <summary>
        /// The items as a segment of the list's own array.
        /// </summary>
        public ArraySegment<T> AsSegment() => _count == 0 ? new ArraySegment<T>(Syntax.EmptyArray<T>.Instance) : new ArraySegment<T>(_items, 0, _count);

        /// <summary>
        /// The items as a read-only list: the list's own array when it is full, otherwise a copy.
        /// </summary>
        public IReadOnlyList<T> AsReadOnly()
        {
            if (_count == 0)
            {
                return Syntax.EmptyArray<T>.Instance;
            }

            return _count == _items.Length ? _items : ToArray();
        }

        /// <summary>
        /// A new array with the items.
        /// </summary>
        public T[] ToArray()
        {
            if (_count == 0)
            {
                return Syntax.EmptyArray<T>.Instance;
            }

            var array = new T[_count];
            Array.Copy(_items, array, _count);
            return array;
        }

        public ValueEnumerator GetEnumerator() => new ValueEnumerator(_items, _count);

        IEnumerator<T> IEnumerable<T>.GetEnumerator() => GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        /// <summary>
        /// Enumerates the items present when it was created.
        /// </summary>
        public struct ValueEnumerator : IEnumerator<T>
        {
            readonly T[] _items;
            readonly int _count;
            int _index;

            internal ValueEnumerator(T[] items, int count)
            {
                _items = items;
                _count = count;
                _index = -1;
            }

            public T Current => _items[_index];

            object IEnumerator.Current => Current;

            public bool MoveNext() => ++_index < _count;

            public void Reset() => _index = -1;

            public void Dispose() { }
        }
    }
}
