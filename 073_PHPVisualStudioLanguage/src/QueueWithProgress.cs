using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Renvilia.VisualStudio.Shell;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TaskStatusCenter;

namespace PHP.VisualStudio.Language
{
    /// <summary>
    /// Asynchronous queue reporting progress via task center.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    internal abstract class QueueWithProgress<T> : QueueBase<T>
    {
        /// <summary>
        /// Handler for task center.
        /// Can be used for cancelling the progress.
        /// </summary>
        ITaskHandler _taskHandler;

        /// <summary>
        /// Whether the progress service could not be retrieved.
        /// </summary>
        bool _statusserviceError;

        /// <summary>
        /// Number of remaining events.
        /// </summary>
        int _count;

        /// <summary>
        /// Number of processed events.
        /// </summary>
        int _finalized;

        /// <summary>
        /// Last progress values - to prevent incorrect progress reporting in updating threads.
        /// </summary>
        int _laststamp;

        /// <summary>
        /// Raised when all requests are processed.
        /// </summary>
        public event EventHandler OnTasksCompleted;

        /// <summary>
        /// Earliest time the next progress report may be shown; MinValue lets the first batch
        /// report at once, and each completion pushes it 3 seconds ahead.
        /// </summary>
        DateTime _showProgressAt = DateTime.MinValue;

        /// <summary>
        /// Minimal amount of tasks to display the progress indicator.
        /// </summary>
        protected virtual int MinProgress => 16;

        #region Construction

        public QueueWithProgress() : base()
        {
            // Resets all counters once the queue drains so the next batch starts its percentage
            // from zero and opens a fresh task-center entry.
            OnTasksCompleted += (sender, args) =>
            {
                if (this._taskCenterTask != null)
                {
                    // Completing the registered task lets the task center drop the indicator for
                    // this batch.
                    this._taskCenterTask.TrySetResult(true); // task has completed
                    this._taskCenterTask = null;
                    this._taskHandler = null;
                }
                this._laststamp = 0;
                this._count = 0;
                this._finalized = 0;
                // Holds back the indicator for 3 seconds, so short batches after the first one
                // never show up.
                this._showProgressAt = DateTime.UtcNow.AddSeconds(3.0); // don't show progress at the beginning
            };
        }

        #endregion

        #region IIdleTask

        /// <summary>
        /// Percentage is done / (done + remaining); with 12 done and 4 left that is 12 * 100 / 16 =
        /// 75.
        /// </summary>
        void UpdateProgress()
        {
            // compute progress
            var total = _count;
            var done = _finalized;

            // Nothing is reported until at least MinProgress items are in this batch, which also
            // keeps the divisor from being zero.
            if (done + total >= MinProgress)
            {
                UpdateProgress((done * 100) / (done + total));
            }
        }

        /// <summary>
        /// The stamp packs the percentage into the low 16 bits and the remaining count above them,
        /// so a repeat of the same pair is not reported twice.
        /// </summary>
        void UpdateProgress(int progress)
        {
            // stamp which prevents updating 'progress' while waiting in the queue
            var laststamp = progress ^ (_count << 16);

            // we need to increase visual progress value (too frequent updates are erased after first paint)
            if (DateTime.UtcNow >= _showProgressAt && Interlocked.Exchange(ref _laststamp, laststamp) != laststamp)
            {
                // Reported only when the time gate has passed and the stamp changed; the exchange
                // stores the new stamp even when the time gate has not passed.
                UpdateProgress(progress: new TaskProgressData()
                {
                    CanBeCanceled = false,
                    ProgressText = FormatProgressText(_finalized, _finalized + _count),
                    PercentComplete = Math.Min(100, progress)
                });

                // Throttles reports to at most one every half second.
                _showProgressAt = DateTime.UtcNow.AddSeconds(0.5);  // don't show progress every time, slow down at certain progress (otherwise VS shows the indicator)
            }
        }

        /// <summary>
        /// Registers with the task center lazily on the first report; a failed service lookup is
        /// remembered so the lookup is not tried again.
        /// </summary>
        void UpdateProgress(TaskProgressData progress)
        {
            if (this._taskHandler == null && !_statusserviceError)
            {
                // register task in the shell's task center
                var taskcenter = Renvilia.VisualStudio.Shell.Services.GetService<IVsTaskStatusCenterService, SVsTaskStatusCenterService>();
                if (taskcenter != null)
                {
                    // Double-checked under the lock so concurrent reporters register only one task
                    // handler.
                    lock (this)
                    {
                        if (this._taskHandler == null)
                        {
                            Interlocked.Exchange(ref _taskHandler, taskcenter.PreRegister(new TaskHandlerOptions() { Title = this.Name, ActionsAfterCompletion = CompletionActions.None }, progress));
                            if (_taskHandler != default)
                            {
                                // The handler stays visible until this completion source is set in
                                // the TasksCompleted handler.
                                _taskCenterTask = new TaskCompletionSource<bool>();
                                _taskHandler.RegisterTask(_taskCenterTask.Task);
                            }
                        }
                    }
                }
                else
                {
                    // error
                    _statusserviceError = true;
                }
            }

            if (this._taskHandler != null)
            {
                _taskHandler.Progress.Report(progress);
            }
        }

        /// <summary>
        /// Derived queues may override this to show counts; done and total come from the finalized
        /// and remaining counters.
        /// </summary>
        protected virtual string FormatProgressText(int done, int total) => "Working ...";

        #endregion

        protected override void Added(T value)
        {
            Interlocked.Increment(ref _count);
            UpdateProgress();
        }

        /// <summary>
        /// The guard keeps the remaining count from going below zero when Finally runs more times
        /// than Added; the finalized count still grows.
        /// </summary>
        protected override void Finally(T value, bool succeeded)
        {
            if (_count > 0)
            {
                Interlocked.Decrement(ref _count);
            }

            Interlocked.Increment(ref _finalized);
            UpdateProgress();
        }

        private TaskCompletionSource<bool> _taskCenterTask;

        /// <summary>
        /// The event runs first so counters and the task-center entry are reset before the base
        /// class finishes completion.
        /// </summary>
        protected override void TasksCompleted()
        {
            GuardedOperations.RaiseEvent(this, this.OnTasksCompleted);

            base.TasksCompleted();
        }
    }
}
