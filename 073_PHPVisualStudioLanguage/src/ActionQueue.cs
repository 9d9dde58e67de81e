using System;

namespace PHP.VisualStudio.Language
{
    /// <summary>
    /// Task queue for Actions.
    /// </summary>
    internal sealed class ActionQueue : QueueBase<Action>
    {
        /// <summary>
        /// Invokes the action.
        /// </summary>
        /// <param name="task">Action to be invoked.</param>
        protected override void Invoke(Action task)
        {
            // Exceptions are caught and logged by the base class.
            task();
        }

        /// <summary>
        /// Gets global background thread running all <see cref="Action"/> tasks.
        /// </summary>
        public static ActionQueue Instance
        {
            // One queue and worker thread are shared by the whole process.
            get
            {
                return QueueBaseFactory.GetOrCreateQueue<ActionQueue>();
            }
        }

        /// <summary>
        /// Enqueues a <see cref="System.Action"/>.
        /// </summary>
        /// <param name="task">Task to be enqueued.</param>
        public static void Run(Action task)
        {
            ActionQueue.Instance.Enqueue(task);
        }
    }

    /// <summary>
    /// Extensions to <see cref="ActionQueue"/>.
    /// </summary>
    public static class ActionQueueHelpers
    {
        /// <summary>
        /// Runs an action.
        /// </summary>
        public static void Run(Action task)
        {
            ActionQueue.Run(task);
        }
    }
}
