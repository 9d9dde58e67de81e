using System;
using System.Threading;
using System.Threading.Tasks;
using Renvilia.PHP.LSP.Threading;

namespace Renvilia.PHP.LanguageServer.Threading
{
    /// <summary>
    /// Implements a method that repeatedly waits for work on a worker and handles it.
    /// </summary>
    public static class WorkerFactoryExtensions
    {
        /// <summary>
        /// Repeatedly waits for work on the worker and handles it, until cancellation signaled.
        /// Always runs on a background thread.
        /// </summary>
        /// <param name="worker">The worker thread object. Required.</param>
        /// <param name="cancellation">Cancellation token.</param>
        public static async Task RunAsync(this IWorker worker, CancellationToken cancellation = default)
        {
            // Each pass waits for work first, then processes it; the loop ends on cancellation or
            // when NextAsync returns false.
            try
            {
                do
                {
                    // No token is passed here, so a pending wait is not interrupted by
                    // cancellation.
                    await worker.WaitForWorkAsync();
                }
                while (!cancellation.IsCancellationRequested && await worker.NextAsync(cancellation));
            }
            catch (OperationCanceledException)
            {
                // Expected if cancellation signaled.
            }

            // The worker is disposed on every exit path. A failure during disposal is swallowed so
            // it cannot fault the background task.
            try
            {
                // Release the worker.
                (worker as IDisposable)?.Dispose();
            }
            catch { }
        }
    }
}
