/*
 * Tracks the one running executor in a static field so callers can check TaskIsRunning before
 * starting another. The constructor subscribes its handlers to the task's events and records
 * itself as current. The failed and finished handlers clear that record and unsubscribe, so the
 * flag becomes false once the task reports an outcome. Constructing a second executor overwrites
 * the record without touching the first.
 */
using System;

namespace PHP.Publish
{
    /// <summary>
    /// Abstract base class that executes RemoteTask threads. Each of the derived Task classes
    /// implements the Execute() method which will queue up the work on remote thread.
    /// </summary>
    abstract class RemoteTaskExecutor
    {
        #region Private Member Fields
        /// <summary>
        /// A single slot shared by every derived executor type.
        /// </summary>
        private static RemoteTaskExecutor _currentSiteTaskExecutor;
        protected RemoteTask _task;
        #endregion

        public static bool TaskIsRunning
        {
            get { return CurrentSiteTaskExecutor != null; }
        }

        private static RemoteTaskExecutor CurrentSiteTaskExecutor
        {
            get { return _currentSiteTaskExecutor; }
            set { _currentSiteTaskExecutor = value; }
        }

        public RemoteTaskExecutor(RemoteTask task)
        {
            _task = task;
            // Subscribing here, before any Execute call starts the work, ensures no event is
            // raised before the handlers are attached.
            AddEventHandlers();

            CurrentSiteTaskExecutor = this;
        }

        #region Base Event Handlers
        public virtual void OnWorkStarted(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Overrides must call this base version, or the running record is never cleared and
        /// TaskIsRunning stays true.
        /// </summary>
        public virtual void OnWorkFailed(object sender, EventArgs e)
        {
            CurrentSiteTaskExecutor = null;
            RemoveEventHandlers();
        }

        public virtual void OnWorkFinished(object sender, EventArgs e)
        {
            CurrentSiteTaskExecutor = null;
            RemoveEventHandlers();
        }
        #endregion

        private void AddEventHandlers()
        {
            _task.WorkStarted += new EventHandler(OnWorkStarted);
            _task.WorkFailed += new EventHandler(OnWorkFailed);
            _task.WorkFinished += new EventHandler(OnWorkFinished);
        }

        private void RemoveEventHandlers()
        {
            // Removal works because new delegates for the same method and target compare equal to
            // the ones added.
            _task.WorkStarted -= new EventHandler(OnWorkStarted);
            _task.WorkFailed -= new EventHandler(OnWorkFailed);
            _task.WorkFinished -= new EventHandler(OnWorkFinished);
        }
    }
}
