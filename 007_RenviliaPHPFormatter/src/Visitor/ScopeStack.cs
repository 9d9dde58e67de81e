/*
 * Array-backed stack whose read-only list view is indexed from the top, so index 0 is the most
 * recently pushed item and enumeration runs from top to bottom.
 */
using System.Collections;
using System.Collections.Generic;

namespace Renvilia.PHP.Formatter.Visitor;

public sealed class ScopeStack<T> : IReadOnlyList<T>
{
    public struct Enumerator
    {
        readonly ScopeStack<T> _stack;
        int _current;

        public Enumerator(ScopeStack<T> stack)
        {
            _stack = stack;
            _current = -1;
        }

        public bool MoveNext()
        {
            // Count is read on every step, so pushes or pops during enumeration change what is
            // visited.
            return (++_current) < _stack.Count;
        }

        public T Current => _stack[_current];
    }

    T[] _arr;
    int _count;

    public void Push(T item)
    {
        if (_arr == null || _count == _arr.Length)
        {
            // Grows to (count + 2) * 2: the first push allocates 4 slots, then 12, then 28.
            System.Array.Resize(ref _arr, (_count + 2) * 2);
        }

        _arr[_count++] = item;
    }

    public T Pop()
    {
        if (_count > 0)
        {
            return _arr[--_count];
        }

        throw new System.InvalidOperationException();
    }

    /// <summary>
    /// With a, b and c pushed, index 0 gives c and index 2 gives a.
    /// </summary>
    public T this[int index] => _arr[Count - index - 1];

    public int Count => _count;

    /// <summary>
    /// Needs a non-empty stack: before any push the array is null, and after popping to empty the
    /// index is -1, so both cases throw.
    /// </summary>
    public T First()
    {
        return this[0];
    }

    public T FirstOrDefault()
    {
        if (Count == 0)
        {
            return default(T);
        }

        return this[0];
    }

    /// <summary>
    /// foreach binds to this struct-returning method; the interface versions wrap it in iterators.
    /// </summary>
    public Enumerator GetEnumerator()
    {
        return new Enumerator(this);
    }

    IEnumerator<T> IEnumerable<T>.GetEnumerator()
    {
        var e = GetEnumerator();
        while (e.MoveNext())
        {
            yield return e.Current;
        }
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
        var e = GetEnumerator();
        while (e.MoveNext())
        {
            yield return e.Current;
        }
    }
}
