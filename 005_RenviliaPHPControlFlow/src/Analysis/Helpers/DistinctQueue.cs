/*
 * FIFO queue that rejects a value already waiting in it, using a set that mirrors the queued
 * items.
 */
using System.Collections;
using System.Collections.Generic;

namespace Renvilia.PHP.ControlFlow.Analysis.Helpers
{
    /// <summary>
    /// A queue with no duplicates. Implements <see cref="IEnumerable{T}"/>.
    /// </summary>
    sealed class DistinctQueue<T> : IEnumerable<T>
    {
        readonly HashSet<T> _set;
        readonly Queue<T> _queue;

        public DistinctQueue()
        {
            _set = new HashSet<T>();
            _queue = new Queue<T>();
        }

        public int Count => _queue.Count;

        public void Clear()
        {
            _set.Clear();
            _queue.Clear();
        }

        /// <summary>
        /// Discards Enqueue's result; together with IEnumerable this also allows collection
        /// initializers.
        /// </summary>
        public void Add(T value) => Enqueue(value);

        /// <summary>
        /// Returns false and leaves the queue unchanged when the value is already queued.
        /// </summary>
        public bool Enqueue(T value)
        {
            if (_set.Add(value))
            {
                _queue.Enqueue(value);
                return true;
            }
            else
            {
                return false;
            }
        }

        public T Dequeue()
        {
            var value = _queue.Dequeue();
            // Removing the value from the set lets a dequeued value be queued again, e.g.
            // Enqueue(a), Dequeue(), Enqueue(a) returns true.
            _set.Remove(value);
            return value;
        }

        public IEnumerator<T> GetEnumerator() => _queue.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _queue.GetEnumerator();
    }
}
