using System;
using System.Threading;
using System.Threading.Tasks;
using Renvilia.PHP.LSP.Threading;

namespace Renvilia.PHP.LanguageServer.Threading
{
    /// <summary>
    /// Native <see cref="IWorkerFactory"/> implementation running on .NET's <see cref="Task"/> thread pool.
    /// </summary>
    class WorkerFactory : IWorkerFactory, IDisposable
    {
        /// <summary>
        /// Disposal only records this flag; it does not stop workers that are already running.
        /// </summary>
        private bool isDisposed;

        public void Dispose() => IsDisposed = true;

        private bool IsDisposed { set => isDisposed = value; }

        /// <summary>
        /// The worker runs on the thread pool and is not awaited, so its failures never reach the
        /// caller. The token also keeps the task from starting if it is already cancelled.
        /// </summary>
        public void StartBackgroundWorker(IWorker worker, CancellationToken cancellation = default)
        {
            if (worker is null)
            {
                throw new ArgumentNullException(nameof(worker));
            }

            // Treadpool.QueueUserWorkitem does not support Async. We need to use Task.Run
            Task.Run(async () => await worker.RunAsync(cancellation), cancellation);
        }
    }
}
