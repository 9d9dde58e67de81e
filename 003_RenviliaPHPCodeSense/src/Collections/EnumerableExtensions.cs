/*
 * Concatenates several sequences into one lazily enumerated sequence, reading them in the order
 * they were added. Callers build up the source list with the Add overloads or the constructor. The
 * nested enumerator walks this list one source at a time and skips sources that turn out empty.
 * The same file also holds a helper that maps an indexed list straight into an array of exactly
 * its size.
 */
using System.Collections;
using System.Collections.Generic;

namespace Renvilia.PHP.CodeSense.Collections
{
    /// <summary>
    /// Enumerable over multiple enumerable collections.
    /// </summary>
    internal sealed class EnumerableMany<T> : IEnumerable<T>, System.IDisposable
    {
        /// <summary>
        /// Enumerators hold this same list, not a copy, so sources added later are seen by any
        /// enumeration still running.
        /// </summary>
        readonly List<IEnumerable<T>> _enumerators = new List<IEnumerable<T>>(capacity: 1);

        public EnumerableMany()
        {
        }

        public EnumerableMany(IEnumerable<IEnumerable<T>> enumerables)
        {
            _enumerators.AddRange(enumerables);
        }

        public void Add(T item)
        {
            // A single item is wrapped in a one-element array so it enumerates like any other
            // source.
            _enumerators.Add(new T[] { item });
        }

        public void Add(IEnumerable<T> items)
        {
            // Only sources exposing the non-generic ICollection count are dropped when empty; lazy
            // empty sequences are kept and skipped while enumerating.
            if (items is ICollection c && c.Count == 0)
            {
                return;
            }

            _enumerators.Add(items);
        }

        /// <inheritdoc/>
        public IEnumerator<T> GetEnumerator()
        {
            return new Enumerator(_enumerators);
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        /// <summary>
        /// Clearing the shared list makes any live enumerator end as soon as it needs another
        /// source.
        /// </summary>
        public void Dispose() => _enumerators.Clear();

        sealed class Enumerator : IEnumerator<T>
        {
            List<IEnumerable<T>> _enumerators;
            int _index;
            IEnumerator<T> _current;

            public Enumerator(List<IEnumerable<T>> enumerators)
            {
                _enumerators = enumerators;
                Reset();
            }

            public T Current => _current.Current;

            public void Dispose()
            {
                Reset();
                _enumerators = null;
            }

            object IEnumerator.Current => Current;

            public bool MoveNext()
            {
                if (_current == null)
                {
                    // Reset sets the index to -1, so the first call opens source 0.
                    var index = ++_index;
                    if (_enumerators != null && index < _enumerators.Count)
                    {
                        _current = _enumerators[index].GetEnumerator();
                    }
                    else
                    {
                        return false;
                    }
                }

                if (_current.MoveNext())
                {
                    return true;
                }
                else
                {
                    _current = null;
                    // For the sources [a], [], [b], this yields a, skips the empty source, and
                    // yields b. Each run of empty sources adds one call depth.
                    return MoveNext();  // recursive check if the next enumerator is at least not empty
                }
            }

            public void Reset()
            {
                _index = -1;
                _current = null;
            }
        }
    }

    internal static class EnumerationExtensions
    {
        public static TResult[] SelectToArray<T, TResult>(
            this IList<T> list,
            System.Func<T, TResult> selector)
        {
            // A null list and an empty list both return the shared empty-array instance.
            if (list == null || list.Count == 0)
            {
                return Syntax.EmptyArray<TResult>.Instance;
            }

            var result = new TResult[list.Count];

            for (var i = 0; i < result.Length; i++)
            {
                result[i] = selector(list[i]);
            }

            return result;
        }
    }
}
