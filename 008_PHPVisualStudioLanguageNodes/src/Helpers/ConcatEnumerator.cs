using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;

namespace PHP.VisualStudio.Language.Nodes.Helpers
{
	/// <summary>
	/// Optimized class representing enumeration over multiple enumerables concating.
	/// </summary>
	/// <remarks>Only one thread has access to the instance at a time (safety).</remarks>
	internal sealed class ConcatEnumerator<T> : IEnumerable<T>, IEnumerator<T>, IDisposable
    {
        // The current enumerator being enumerated
        private IEnumerator<T> currentEnumerator;

        // The current value being enumerated
        private T currentValue;

        // The list of enumerations to walk through
        private readonly List<IEnumerable<T>> enumerations;

        // thread id which created this object
        private readonly int initialThreadId;

        /// <summary>
        /// index starts at -2, so the first GetEnumerator on the creating thread reuses this
        /// instance; later calls or other threads get a copy sharing the same list of enumerables.
        /// </summary>
        public ConcatEnumerator() : this(new List<IEnumerable<T>>(16))
        {
        }

        private ConcatEnumerator(List<IEnumerable<T>> enumerations)
        {
            this.enumerations = enumerations;
            initialThreadId = Thread.CurrentThread.ManagedThreadId;
        }

        public void Add(IEnumerable<T> item)
        {
            this.AppendEnumerable(item);
        }

        IEnumerator<T> IEnumerable<T>.GetEnumerator()
        {
            // optimization, prevents allocation for foreach(var item in queue.AppendEnumerable(items)) and such
            if (this.initialThreadId == Thread.CurrentThread.ManagedThreadId)
            {
                if (this.index == -2)
                {
                    this.index = -1;
                    return this;
                }
            }

            // The copy shares the enumerables list, so items appended later also show in
            // enumerators already handed out.
            return new ConcatEnumerator<T>(this.enumerations) { index = -1 };
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => ((IEnumerable<T>)this).GetEnumerator();

        void IDisposable.Dispose() // IEnumerator<T>.Dispose
        {
            DisposeCurrentEnumerator();
        }

        private void DisposeCurrentEnumerator()
        {
            // currentValue is cleared only together with a disposable enumerator, so it can keep
            // the last item otherwise.
            if (this.currentEnumerator != null && this.currentEnumerator is IDisposable)
            {
                this.currentEnumerator.Dispose();
                this.currentEnumerator = null;
                this.currentValue = default;
            }
        }

        T IEnumerator<T>.Current => this.currentValue;

        object System.Collections.IEnumerator.Current => ((IEnumerator<T>)this).Current;

        bool System.Collections.IEnumerator.MoveNext()
        {
            // if we don't have an enumerator then get one
            while ((currentEnumerator is null) || !currentEnumerator.MoveNext())
            {
                // get next enumerator
                if (!this.NextEnumerator())
                {
                    // if no more enumerators, we're done
                    return false;
                }
            }

            this.currentValue = this.currentEnumerator.Current;
            return true;
        }

        private bool NextEnumerator()
        {
            // try to get the next enumerator
            var nextIndex = this.index + 1;
            if (nextIndex >= this.enumerations.Count)
            {
                return false;
            }

            // get a reference to the next enumerable
            this.DisposeCurrentEnumerator();
            var enumerable = this.enumerations[this.index = nextIndex];

            // Optimization: getting an enumerator allocates, ask known container types without allocation.
            if (enumerable.GetType() == typeof(T[]))
            {
                // The reusable enumerators are single per instance, which is sound because only
                // one source is walked at a time.
                this.currentEnumerator = this.ArrayEnumeratorInstance.Reuse((T[])(object)enumerable);
            }
            else if (enumerable is IList)
            {
                this.currentEnumerator = this.ListEnumeratorInstance.Reuse((IList)(object)enumerable);
            }
            else
            {
                // otherwise just get the enumerator
                this.currentEnumerator = enumerable.GetEnumerator();
            }

            return true;
        }

        void IEnumerator.Reset()
        {
            this.DisposeCurrentEnumerator();
            this.index = -1;
        }

        internal IEnumerable<T> AppendEnumerable(IEnumerable<T> enumerable)
        {
            // Sources known to be empty are not stored, which saves a step during enumeration.
            if (!EnumerableExtension.IsEmptyForSure(enumerable))
            {
                // Another concat is flattened by copying its list, so later additions to it are
                // not seen here.
                if (enumerable.GetType() == typeof(ConcatEnumerator<T>))
                {
                    this.enumerations.AddRange(((ConcatEnumerator<T>)enumerable).enumerations);
                }
                else
                {
                    this.enumerations.Add(enumerable);
                }
            }

            return this;
        }

        /// <summary>
        /// Unlike appending, no emptiness check is made here, so a null argument throws at GetType.
        /// </summary>
        internal IEnumerable<T> PrependEnumerable(IEnumerable<T> enumerable)
        {
            if (enumerable.GetType() == typeof(ConcatEnumerator<T>))
            {
                this.enumerations.InsertRange(0, ((ConcatEnumerator<T>)enumerable).enumerations);
            }
            else
            {
                this.enumerations.Insert(0, enumerable);
            }

            return this;
        }

        /// <summary>
        /// -2 means not yet enumerated, -1 means before the first source.
        /// </summary>
        private int index = -2;

        [EditorBrowsable(EditorBrowsableState.Never)]
        private ListEnumerator _listEnumeratorInstance;
        private ListEnumerator ListEnumeratorInstance => _listEnumeratorInstance ?? (_listEnumeratorInstance = new ListEnumerator());

        [EditorBrowsable(EditorBrowsableState.Never)]
        private ArrayEnumerator _arrayEnumeratorInstance;
        private ArrayEnumerator ArrayEnumeratorInstance => _arrayEnumeratorInstance ?? (_arrayEnumeratorInstance = new ArrayEnumerator());

        /// <summary>
        /// Custom <see cref="System.Collections.Generic.List{T}"/> enumerator (minimalistic implementation) that can be reused.
        /// </summary>
        private sealed class ListEnumerator : IEnumerator<T>
        {
            private System.Collections.IList list;
            private int index; // index of the item currently pointed to by current

            public IEnumerator<T> Reuse(System.Collections.IList list)
            {
                this.list = list;
                this.index = -1;

                return this;
            }

            public T Current => (T)this.list[this.index];
            public void Dispose()
            {
                this.list = null;
            }

            object System.Collections.IEnumerator.Current => Current;

            /// <summary>
            /// list.Count is read on each step, so items added during enumeration are visited.
            /// </summary>
            public bool MoveNext() => ++this.index < list.Count;

            public void Reset() => index = -1;
        }

        /// <summary>
        /// Custom <see cref="Array"/> enumerator (minimalistic implementation) that can be reused.
        /// </summary>
        private sealed class ArrayEnumerator : IEnumerator<T>
        {
            private T[] array;
            private int index;

            public IEnumerator<T> Reuse(T[] array)
            {
                this.array = array;
                this.index = -1;
                return this;
            }

            public T Current => array[this.index];

            public void Dispose()
            {
                this.array = null;
            }

            object System.Collections.IEnumerator.Current => Current;

            public bool MoveNext() => ++this.index < array.Length;

            public void Reset() => this.index = -1;
        }
    }
}
