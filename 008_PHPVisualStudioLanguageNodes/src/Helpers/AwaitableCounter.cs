/*
 * Thread-safe counter whose AwaitZero task completes when the count drops to zero. Increment and
 * Decrement change the count atomically. The first waiter lazily creates the completion source,
 * and the decrement that reaches zero completes it. The next increment from zero drops a completed
 * source, so later waits get a fresh task. Dispose cancels any pending wait.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace PHP.VisualStudio.Language.Nodes.Helpers
{
    public class AwaitableCounter : IDisposable
    {
        int _count;

        /// <summary>
        /// Created only when someone waits while the count is non-zero, and shared by all such
        /// waiters.
        /// </summary>
        TaskCompletionSource<bool> _lazyTask;

        public int Count => _count;

        public void Increment()
        {
            // Only the 0→1 transition discards a completed source; an incomplete one is kept, so
            // its waiters still see the next zero.
            if (Interlocked.Increment(ref _count) == 1)
            {
                if (_lazyTask != null && _lazyTask.Task.IsCompleted)
                {
                    // reset for next use
                    Interlocked.Exchange(ref _lazyTask, null);
                }
            }
        }

        public void Decrement()
        {
            if (Interlocked.Decrement(ref _count) == 0)
            {
                _lazyTask?.TrySetResult(true);
            }
        }

        public void Decrement(int n)
        {
            // Uses <= 0 so that a batch which overshoots zero still releases waiters.
            if (Interlocked.Add(ref _count, -n) <= 0)
            {
                _lazyTask?.TrySetResult(true);
            }
        }

        public Task<bool> AwaitZero()
        {
            if (_count == 0)
            {
                return Task.FromResult(true);
            }

            var tcs = _lazyTask;
            if (tcs == null)
            {
                var created = new TaskCompletionSource<bool>();
                // CompareExchange keeps the first installed source, so concurrent waiters share
                // one task. The ?? falls back to our own source when the slot was still null and
                // ours went in.
                tcs = Interlocked.CompareExchange(ref _lazyTask, created, null) ?? created;
            }

            // The count may have reached zero before the source was installed.
            if (Volatile.Read(ref _count) <= 0)
            {
                tcs.TrySetResult(true);
            }

            return tcs.Task;
        }

        /// <summary>
        /// Like <see cref="AwaitZero()"/>; the returned task is cancelled when
        /// <paramref name="cancellation"/> is, while the count is still above zero.
        /// </summary>
        public Task<bool> AwaitZero(CancellationToken cancellation)
        {
            var task = AwaitZero();
            if (task.IsCompleted || !cancellation.CanBeCanceled)
            {
                return task;
            }

            var result = new TaskCompletionSource<bool>();
            // Cancelling completes only this wrapper; the counter's shared task stays pending for
            // other waiters.
            var registration = cancellation.Register(() => result.TrySetCanceled());
            task.ContinueWith(t =>
            {
                registration.Dispose();
                if (t.IsCanceled) result.TrySetCanceled();
                else if (t.IsFaulted) result.TrySetException(t.Exception.InnerExceptions);
                else result.TrySetResult(t.Result);
            }, TaskScheduler.Default);

            return result.Task;
        }

        public void Dispose()
        {
            _lazyTask?.TrySetCanceled();
            _lazyTask = null;
        }
    }
}
