// Stand-in: only the members that the project calls.
using System;
using System.Threading.Tasks;

namespace Microsoft.VisualStudioTools
{
    /// <summary>
    /// Runs code on the UI thread.
    /// </summary>
    public abstract class UIThreadBase
    {
        /// <summary>
        /// Runs the action on the UI thread and waits for it.
        /// </summary>
        public abstract void Invoke(Action action);

        /// <summary>
        /// Runs the function on the UI thread and waits for its result.
        /// </summary>
        public abstract T Invoke<T>(Func<T> func);

        /// <summary>
        /// Runs the action on the UI thread; the task completes when it has run.
        /// </summary>
        public abstract Task InvokeAsync(Action action);

        /// <summary>
        /// Runs the function on the UI thread; the task completes with its result.
        /// </summary>
        public abstract Task<T> InvokeAsync<T>(Func<T> func);

        /// <summary>Runs the asynchronous <paramref name="func"/> on the UI thread and waits for its result.</summary>
        public abstract T InvokeTaskSync<T>(Func<Task<T>> func);
    }
}
