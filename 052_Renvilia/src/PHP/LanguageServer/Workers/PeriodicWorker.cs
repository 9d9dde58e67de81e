/*
 * Runs a caller-supplied action repeatedly on a background worker, pausing for Interval between
 * runs until disposed. The worker registers itself with the host's worker factory during
 * construction.
 */
using Renvilia.PHP.LSP.Threading;
using Renvilia.PHP.LSP.Utils;

namespace Renvilia.PHP.LanguageServer.Workers
{
    /// <summary>
    /// Background worker invoking an action on given interval.
    /// </summary>
    internal class PeriodicWorker : IWorker, IDisposable
    {
        public TimeSpan Interval { get; set; }

        public bool IsDisposed { get; private set; }

        readonly Action _action;

        public PeriodicWorker(IWorkspaceHost host, TimeSpan interval, Action action)
        {
            // The action and interval are set before registration, so both are in place whenever
            // the factory first calls in.
            _action = action ?? throw new ArgumentNullException(nameof(action));
            this.Interval = interval;
            host.Services.GetServiceOrThrow<IWorkerFactory>()
                .StartBackgroundWorker(this, host.CancellationToken);
        }

        public void Dispose()
        {
            // This only sets a flag: a pending delay still finishes, and after that both methods
            // report false.
            IsDisposed = true;
        }

        public ValueTask<bool> NextAsync(CancellationToken cancellation = default)
        {
            if (!IsDisposed)
            {
                _action.Invoke();
            }

            return ValueTask.FromResult(!IsDisposed);
        }

        public async ValueTask<bool> WaitForWorkAsync()
        {
            if (!IsDisposed)
            {
                // Interval is read at each wait, so changing it affects the next pause.
                await Task.Delay(Interval);
            }

            return !IsDisposed;
        }
    }
}
