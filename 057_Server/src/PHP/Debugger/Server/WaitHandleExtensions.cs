using System.Threading;
using System.Threading.Tasks;

namespace Renvilia.VisualStudio.Shell
{
    /// <summary>
    /// Awaits a <see cref="WaitHandle"/> on the thread pool instead of blocking the caller.
    /// </summary>
    internal static class WaitHandleExtensions
    {
        /// <summary>
        /// Completes <c>true</c> when <paramref name="handle"/> is signaled, or <c>false</c> when
        /// <paramref name="millisecondsTimeout"/> passes first.
        /// </summary>
        public static async Task<bool> WaitOneAsync(this WaitHandle handle, int millisecondsTimeout)
        {
            var tcs = new TaskCompletionSource<bool>();
            var registeredHandle = ThreadPool.RegisterWaitForSingleObject(handle,
                (state, timedOut) => ((TaskCompletionSource<bool>)state).TrySetResult(!timedOut),
                tcs,
                millisecondsTimeout,
                true);

            try
            {
                return await tcs.Task;
            }
            finally
            {
                registeredHandle.Unregister(null);
            }
        }
    }
}
