/*
 * A generic background work queue. Enqueue adds values to a list, and one low-priority background
 * thread per queue instance, started lazily, takes the whole list as a batch. It runs a single
 * item directly and spreads larger batches over up to 64 parallel calls. Each item goes through
 * InvokeSafe, which logs exceptions and then calls Finally with the outcome. Suspend and Resume
 * hold back processing while enqueuing continues. QueueBaseFactory keeps one instance per concrete
 * queue type and disposes them all together.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Renvilia.VisualStudio.Shell;

namespace PHP.VisualStudio.Language
{
    /// <summary>
    /// Thread worker queue. Used as a base for concrete implementations.
    /// Runs a background thread specific for each concrete implementation.
    /// </summary>
    /// <typeparam name="T">Value type to be processed.</typeparam>
    internal abstract class QueueBase<T> : IDisposable
    {
        /// <summary>
        /// Set by Enqueue, Resume and Dispose to wake the worker early from its timed waits.
        /// </summary>
        readonly ManualResetEventSlim _event = new ManualResetEventSlim(false);
        /// <summary>
        /// Caps one batch at 64 concurrent Invoke calls.
        /// </summary>
        readonly ParallelOptions _options = new ParallelOptions { MaxDegreeOfParallelism = 64 };

        /// <summary>
        /// Filled by callers under lock(this), and swapped wholesale with an emptied list when the
        /// worker takes a batch.
        /// </summary>
        List<T> _todo = new List<T>();
        /// <summary>
        /// A counter, so nested Suspend calls need as many Resume calls before processing restarts.
        /// </summary>
        int _suspended = 0;
        bool _disposed = false;
        Thread _thread;
        /// <summary>
        /// The size of the batch being run, so Count still includes taken items until the whole
        /// batch is done.
        /// </summary>
        int _countInProgress;

        /// <summary>
        /// Processes the value in the concrete queue implementation.
        /// </summary>
        /// <param name="value">Value to be processed.</param>
        protected abstract void Invoke(T value);

        private void EnsureThread()
        {
            if (_thread != null)
            {
                return;
            }

            lock (this)
            {
                if (_thread != null)
                {
                    return;
                }

                // Lowest priority and a background thread, so the queue yields to other work and
                // does not keep the process alive.
                var thread = new Thread(Worker) { Priority = ThreadPriority.Lowest, IsBackground = true, Name = this.Name };
                // At most one worker per instance is ever started; after Dispose the worker exits
                // and _thread stays set, so no new thread is created.
                if (Interlocked.CompareExchange(ref _thread, thread, null) == null)
                {
                    thread.Start();
                }
            }
        }

        public int Count => _todo.Count + _countInProgress;

        /// <summary>
        /// Gets the name of the thread.
        /// </summary>
        protected virtual string Name => "Task Queue";

        /// <summary>
        /// Called when value added to the queue by the current thread.
        /// </summary>
        /// <param name="value">Value added.</param>
        protected virtual void Added(T value)
        {
        }

        /// <summary>
        /// Called after every value with whether Invoke finished without throwing; its own
        /// exceptions are logged too.
        /// </summary>
        protected virtual void Finally(T value, bool succeeded)
        {
        }

        private void InvokeSafe(T value)
        {
            bool success = false;

            try
            {
                Invoke(value);
                success = true;
            }
            catch (Exception ex)
            {
                // Exceptions are logged, not rethrown, so one failing item stops neither the batch
                // nor the worker.
                Renvilia.VisualStudio.Shell.Services.IFeedbackService.LogException(Name, ex);
            }
            finally
            {
                try
                {
                    Finally(value, success);
                }
                catch (Exception ex)
                {
                    Renvilia.VisualStudio.Shell.Services.IFeedbackService.LogException(Name, ex);
                }
            }
        }

        /// <summary>
        /// Schedules a value to be processed by the background thread.
        /// </summary>
        /// <param name="value">Value to be processed by the concrete target.</param>
        public void Enqueue(T value)
        {
            // Added runs on the caller's thread and outside the lock, before the value is visible
            // to the worker.
            Added(value);

            lock (this)
            {
                _todo.Add(value);
            }

            // While suspended the value only waits in the list; Resume later wakes the worker.
            if (!IsSuspended)
            {
                _event.Set();
                EnsureThread();
            }
        }

        public void Enqueue(IEnumerable<T> range)
        {
            lock (this)
            {
                foreach (var item in range)
                {
                    // Unlike the single-value overload, Added runs here while the queue lock is
                    // held.
                    Added(item);
                    _todo.Add(item);
                }
            }

            if (!IsSuspended)
            {
                _event.Set();
                EnsureThread();
            }
        }

        /// <summary>
        /// Indicates whether the queue has been suspended.
        /// </summary>
        public bool IsSuspended => _suspended > 0;

        /// <summary>
        /// Suspends the queue processing. The queue can still be enqueued.
        /// </summary>
        public void Suspend()
        {
            Interlocked.Increment(ref _suspended);
            ExceptionUtils.LogEntry(false, "Background thread '" + this.Name + "' suspended.");
        }

        /// <summary>
        /// Resumes the queue processing.
        /// </summary>
        public void Resume()
        {
            // The worker is woken only once the count drops back to zero.
            if (Interlocked.Decrement(ref _suspended) <= 0)
            {
                _event.Set();
                EnsureThread();

                ExceptionUtils.LogEntry(false, "Background thread '" + this.Name + "' resumed.");
            }
        }

        private void Worker()
        {
            ExceptionUtils.LogEntry(false, "Background thread '" + this.Name + "' started.");
            List<T> processedTasks = new List<T>();

            // _disposed is checked once per pass, so the worker exits after the current batch or
            // wait.
            while (!_disposed)
            {
                if (this._todo.Count > 0 && !IsSuspended)
                {
                    // Wait a little before taking the items to increase the chance of tasks gathering
                    if (_todo.Count <= 2)
                    {
                        _event.Reset();
                        _event.Wait(500);
                    }

                    List<T> inprogress;
                    lock (this)
                    {
                        _countInProgress = this._todo.Count;
                        inprogress = _todo;
                        _todo = processedTasks;
                    }

                    if (inprogress.Count == 1)
                    {
                        // A single item runs on the worker thread itself, without Parallel.For.
                        InvokeSafe(inprogress[0]);
                    }
                    else
                    {
                        Parallel.For(0, inprogress.Count, _options, (i) => InvokeSafe(inprogress[i]));
                    }

                    _countInProgress = 0;
                    // The finished list is cleared and kept as the spare for the next swap.
                    processedTasks = inprogress;
                    processedTasks.Clear();
                }
                else
                {
                    _event.Reset();
                    // After 3 s with no work TasksCompleted runs, and the worker then sleeps up to
                    // 30 s or until the next wake-up.
                    if (!_event.Wait(3000))
                    {
                        TasksCompleted();

                        _event.Wait(30000);
                    }
                }
            }

            ExceptionUtils.LogEntry(false, "Background thread '" + this.Name + "' exited.");
        }

        protected virtual void TasksCompleted() { }

        public void Dispose()
        {
            // Sets the flag and wakes the worker so its loop ends; items still in the list are not
            // processed.
            if (!_disposed)
            {
                _disposed = true;
                _event.Set();
            }
        }
    }

    internal static class QueueBaseFactory
    {
        /// <summary>
        /// Makes Dispose run only once.
        /// </summary>
        static bool s_disposed = false;

        /// <summary>
        /// Keyed by the concrete queue type, with concurrency level 2 and initial capacity 8.
        /// </summary>
        static readonly System.Collections.Concurrent.ConcurrentDictionary<Type, object> s_queues = new System.Collections.Concurrent.ConcurrentDictionary<Type, object>(2, 8);

        public static TQueueBase GetOrCreateQueue<TQueueBase>() where TQueueBase : class, new()
        {
            // GetOrAdd may build a spare instance under a race, but only one is stored; a
            // discarded one never started a thread, because threads start only on the first
            // Enqueue.
            return (TQueueBase)s_queues.GetOrAdd(typeof(TQueueBase), t => new TQueueBase());
        }

        public static void Enqueue<TQueueBase, T>(T task) where TQueueBase : QueueBase<T>, new()
        {
            // Shortcut that fetches or creates the TQueueBase queue and enqueues task on it.
            QueueBaseFactory.GetOrCreateQueue<TQueueBase>().Enqueue(task);
        }

        public static void Dispose()
        {
            if (!s_disposed)
            {
                s_disposed = true;

                foreach (var queue in s_queues)
                {
                    // Each stored queue is disposed through Utils.TryDispose before the map is
                    // cleared.
                    Utils.TryDispose(queue.Value);
                }

                s_queues.Clear();
            }
        }
    }
}
