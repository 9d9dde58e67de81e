using System;
using System.Threading;
using System.Threading.Tasks;

namespace Renvilia.PHP.LSP.Threading
{
    internal static class WorkerExtensions
    {
        /// <summary>
        /// Starts a worker with sleeping interval running given task.
        /// </summary>
        public static void StartBackgroundWorker(this IWorkerFactory factory, Func<ValueTask> task, CancellationToken cancellation = default)
        {
            // Wraps the delegate so any IWorkerFactory can run it as a worker.
            factory.StartBackgroundWorker(new SimpleWorker(task), cancellation);
        }
    }
}
