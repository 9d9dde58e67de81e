using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace Renvilia.VisualStudio.Shell
{
    /// <summary>
    /// Adapts a WaitHandle to async waiting without blocking a thread; the wait runs on the thread
    /// pool until the signal, the timeout or cancellation.
    /// </summary>
    public static class WaitHandleExtensions
    {
        /// <summary>
        /// Returns a <see cref="Task"/> that is completed <c>true</c> when <paramref name="handle"/> is signaled.
        /// </summary>
        public static async Task<bool> WaitOneAsync(this WaitHandle handle, int millisecondsTimeout, CancellationToken cancellationToken)
        {
            RegisteredWaitHandle? registeredHandle = null;
            var tokenRegistration = default(CancellationTokenRegistration);

            try
            {
                var tcs = new TaskCompletionSource<bool>();
                // executeOnlyOnce is true, so the callback fires at most once; timedOut becomes
                // false, meaning the handle was not signaled in time.
                registeredHandle = ThreadPool.RegisterWaitForSingleObject(handle,
                  (state, timedOut) => ((TaskCompletionSource<bool>)state!).TrySetResult(!timedOut),
                  tcs,
                  millisecondsTimeout,
                  true);

                // Registered after the wait so both paths race on TrySet*; whichever completes
                // first wins and the other call is ignored.
                tokenRegistration = cancellationToken.Register(
                    state => ((TaskCompletionSource<bool>)state!).TrySetCanceled(),
                    tcs);

                return await tcs.Task;
            }
            catch (TaskCanceledException)
            {
                // Cancellation is reported as false, the same result as a timeout, so callers
                // cannot tell the two apart.
                return false; //we need to return was closed, to stop the waiting
            }
            finally
            {
                // Unregistering releases the thread-pool wait even when cancellation won the race;
                // a null argument means no handle is signaled on unregister.
                registeredHandle?.Unregister(null);
                tokenRegistration.Dispose();
            }
        }

        /// <summary>
        /// The cast truncates fractional milliseconds, e.g. 1.9 ms becomes 1 ms.
        /// </summary>
        public static Task<bool> WaitOneAsync(this WaitHandle handle, TimeSpan timeout, CancellationToken cancellationToken) =>
           handle.WaitOneAsync((int)timeout.TotalMilliseconds, cancellationToken);

        /// <summary>
        /// -1 is Timeout.Infinite, so only the signal or cancellation ends the wait.
        /// </summary>
        public static Task<bool> WaitOneAsync(this WaitHandle handle, CancellationToken cancellationToken) =>
            handle.WaitOneAsync(millisecondsTimeout: -1, cancellationToken);

        /// <summary>
        /// Downloads the resource on the specified <see cref="Uri"/> to the local file on given path.
        /// Cancellable version of <see cref="WebClient.DownloadFileTaskAsync(Uri, string)"/>.
        /// </summary>
        public static async Task DownloadFileTaskAsync(this WebClient client, Uri address, string fileName, CancellationToken cancellationToken)
        {
            // CancelAsync aborts the pending download, which then surfaces as an exception from
            // the awaited call rather than a silent return.
            using (var r = cancellationToken.Register(() => client.CancelAsync()))
            {
                await client.DownloadFileTaskAsync(address, fileName);
            }
        }
    }
}
