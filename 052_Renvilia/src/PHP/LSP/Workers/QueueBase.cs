/*
 * Generic work queue that a background worker drains in batches. Enqueue runs the Added hook,
 * raises Counter, appends under a lock on the instance and completes a shared TaskCompletionSource
 * to wake the worker. WaitForWorkAsync waits on that signal plus a short delay. NextAsync then
 * runs up to MaxBatch items from the front, one by one or in parallel, removes them and lowers
 * Counter. Exceptions from Invoke are swallowed and reach Finally only as a success flag.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Renvilia.PHP.LSP.Threading;
using PHP.VisualStudio.Language.Nodes.Helpers;

namespace Renvilia.PHP.LSP.Workers
{
    abstract class QueueBase<T> : IWorker, IDisposable
    {
        readonly List<T> _todo = new();
        readonly ParallelOptions _options;
        readonly CancellationToken _cancellation;

        /// <summary>
        /// Maximum items to be processed when <see cref="IWorker.NextAsync"/> is called.
        /// </summary>
        public virtual int MaxBatch => 0x400;  // 1024

        public AwaitableCounter Counter { get; } = new AwaitableCounter();

        int _disposed;

        public QueueBase(IWorkerFactory worker, CancellationToken cancellation, int degreeOfParallelism = 32)
        {
            _cancellation = cancellation;
            _options = new ParallelOptions() { MaxDegreeOfParallelism = degreeOfParallelism, CancellationToken = cancellation };
            worker.StartBackgroundWorker(this, cancellation);
        }

        public int Count => _todo.Count;

        protected virtual void Added(T p) { }

        protected virtual void Finally(T p, bool success) { }

        protected abstract void Invoke(T p);

        void InvokeSafe(T p)
        {
            // After disposal, neither Invoke nor Finally runs for the remaining items.
            if (IsDisposed) return;

            var success = false;
            try
            {
                Invoke(p);
                success = true;
            }
            catch { }
            finally
            {
                // Exceptions from Finally are swallowed as well, so one item cannot abort the
                // batch.
                try { Finally(p, success); } catch { }
            }
        }

        public void Enqueue(T p)
        {
            // Added runs before the worker can see the item, so any count raised there is in place
            // before Finally lowers it.
            Added(p);

            Counter.Increment();

            lock (this)
            {
                _todo.Add(p);
            }

            // wake up queue worker:
            _hasTask.TrySetResult();
        }

        /// <summary>
        /// Enqueue cached parsing.
        /// </summary>
        public void Enqueue(IEnumerable<T> p)
        {
            foreach (var item in p)
            {
                Added(item);
                Counter.Increment();
            }

            lock (this)
            {
                _todo.AddRange(p);
            }

            // wake up queue worker:
            _hasTask.TrySetResult();
        }

        public void Dispose()
        {
            // Interlocked.Exchange lets disposal run only once even under concurrent calls.
            // Completing the signal wakes a waiting WaitForWorkAsync, and its next call returns
            // false.
            if (Interlocked.Exchange(ref _disposed, 1) == 0)
            {
                _hasTask.TrySetResult();
                Counter.Dispose();
            }
        }

        public bool IsDisposed => _disposed != 0;

        ValueTask<bool> IWorker.NextAsync(CancellationToken cancellation)
        {
            // MaxBatch caps each batch; for example, 3000 pending items run as 1024, 1024 and 952
            // over three calls.
            var count = Math.Min(_todo.Count, this.MaxBatch);

            if (count > 0)
            {
                // Four or fewer items, or a parallelism of one, run on the current thread instead
                // of through Parallel.For.
                if (count <= 4 || _options.MaxDegreeOfParallelism <= 1)
                {
                    this.InvokeSlow(count);
                }
                else
                {
                    this.InvokeParallel(count);
                }

                lock (this)
                {
                    // Enqueue only appends, so the first count entries are exactly the items just
                    // run, even if new items arrived meanwhile.
                    _todo.RemoveRange(0, count);
                    _todo.TrimExcess();
                    Counter.Decrement(count);
                }
            }

            return ValueTask.FromResult(_disposed == 0);
        }

        void InvokeSlow(int count)
        {
            for (int i = 0; i < count; i++)
            {
                InvokeSafe(_todo[i]);
            }
        }

        void InvokeParallel(int count)
        {
            System.Threading.Tasks.Parallel.For(0, count, _options, i =>
            {
                InvokeSafe(_todo[i]);
            });
        }

        TaskCompletionSource _hasTask = new TaskCompletionSource();

        async ValueTask<bool> IWorker.WaitForWorkAsync()
        {
            if (IsDisposed)
                return false;

            if (_todo.Count == 0)
            {
                // reset MRE
                if (_hasTask.Task.IsCompleted)
                {
                    // A signal completed by an earlier wake-up is replaced, so the await below
                    // blocks until the next Enqueue or Dispose.
                    Interlocked.Exchange(ref _hasTask, new TaskCompletionSource());
                }

                // wait for signal
                await _hasTask.Task;
                // The extra 100 ms lets a burst of enqueues gather into one batch.
                await Task.Delay(100);
            }

            return _todo.Count != 0; // do not wait anymore
        }
    }
}
