/*
 * Runs a delegate on the task pool and lets subclasses report progress through three events. Each
 * raise method does nothing when no handler is attached. ProcessWorkItem starts the work and
 * returns at once without waiting; the two-argument overload also schedules a foreground method on
 * the caller's synchronization context after the background one ends, whether or not it threw.
 */
using System;
using System.Linq;
using System.Threading.Tasks;

namespace PHP.Publish
{
    /// <summary>
    /// Abstract base class from which operational RemoteTasks inherit. This class contains 
    /// logic for queuing a job for execution in a remote thread, and for signaling events back 
    /// to the main thread when necessary.
    /// </summary>
    abstract class RemoteTask
    {
        #region Event Delegate Declarations
        public event EventHandler WorkStarted;
        public event EventHandler WorkFailed;
        public event EventHandler WorkFinished;
        #endregion

        #region Protected Member Fields
        protected bool TaskFailed { get; set; }
        #endregion

        #region Constructor
        public RemoteTask()
        {
        }
        #endregion

        #region Event Triggering Methods
        public void RaiseEventWorkStarted()
        {
            if (WorkStarted == null)
                return;

            WorkStarted(this, new EventArgs());
        }

        public void RaiseEventWorkFailed(EventArgs args)
        {
            // Set before the subscriber check, so the flag records the failure even when nobody
            // listens.
            TaskFailed = true;

            if (WorkFailed == null)
                return;

            WorkFailed(this, args);
        }

        public void RaiseEventWorkFinished()
        {
            if (WorkFinished == null)
                return;

            WorkFinished(this, new EventArgs());
        }
        #endregion

        public void ProcessWorkItem(Action backgroundMethod)
        {
            // The started task is neither returned nor awaited, so an exception from the delegate
            // stays inside that task and the caller never sees it.
            var t = Task.Factory.StartNew(() => {
                backgroundMethod();
            });
        }

        public void ProcessWorkItem(Action backgroundMethod, Action foregroundCompletionMethod)
        {
            // Must be called on a thread with a synchronization context, such as the UI thread;
            // otherwise this call throws InvalidOperationException.
            var ui = System.Threading.Tasks.TaskScheduler.FromCurrentSynchronizationContext();

            var t = Task.Factory.StartNew(() => {
                backgroundMethod();
            }).ContinueWith((task) => {
                foregroundCompletionMethod();
            }, ui);
        }
    }
}
