/*
 * Awaits a process's exit for at most a given time, yielding true on exit and false when the
 * timeout comes first. The Exited event and a timed cancellation token race to complete one
 * TaskCompletionSource, and TrySetResult makes the later one a no-op.
 */
using System.Threading;
using System.Threading.Tasks;

namespace PHP.Debugger.Server
{
    internal static class AsyncUtils
    {
        public static Task<bool> WaitForExitAsync(this System.Diagnostics.Process process, int timeoutMilliseconds)
        {
            if (process.HasExited)
                return Task.FromResult(true);

            var tcs = new TaskCompletionSource<bool>();
            // Exited is raised only with EnableRaisingEvents on.
            process.EnableRaisingEvents = true;
            process.Exited += (sender, args) => tcs.TrySetResult(true);

            CancellationTokenSource cts = new CancellationTokenSource();
            cts.CancelAfter(System.TimeSpan.FromMilliseconds(timeoutMilliseconds));
            cts.Token.Register(() => tcs.TrySetResult(false));

            return process.HasExited
                ? Task.FromResult(true) // Race condition: it exited while we were setting up
                : tcs.Task;
        }
    }
}
