/*
 * Returns the controller's root package, waiting for a refresh when none is loaded yet. A handler
 * on FinishedRefresh completes a task that the method awaits while RootPackage is null, and the
 * handler is removed in finally.
 */
using Renvilia.PHP.Composer;
using System.Threading;
using System.Threading.Tasks;

namespace Renvilia.PHP.Composer
{
    /// <summary>
    /// Extension methods for <see cref="IComposerController"/>.
    /// </summary>
    public static class ComposerControllerExtensions
    {
        public static async Task<IRootPackage> GetRootPackageAsync(this IComposerController controller, CancellationToken cancellationToken = default)
        {
            var tcsFinishedRefresh = new TaskCompletionSource<bool>();
            var finishcallback = new System.EventHandler((s, e) => finishedRefresh(s, e, tcsFinishedRefresh));

            try
            {
                // Subscribed before the read, so a refresh that finishes right after it still ends the wait.
                controller.FinishedRefresh += finishcallback;
                var root = controller.RootPackage; // Project root composer.json
                if (root == null)
                {
                    // Cancellation completes the wait with false rather than throwing, so a
                    // cancelled call returns whatever RootPackage holds then, possibly null.
                    using (var cancellation = cancellationToken.Register(() => { tcsFinishedRefresh.TrySetResult(false); }))
                    {
                        await tcsFinishedRefresh.Task;
                    }

                    root = controller.RootPackage; // Project root composer.json
                }

                return root;
            }
            finally
            {
                // Removal works only because the same delegate instance that was added is passed.
                controller.FinishedRefresh -= finishcallback;
            }
        }

        static void finishedRefresh(System.Object s, System.EventArgs e, TaskCompletionSource<bool> tcsFinishedRefresh)
        {
            // TrySetResult ignores later refreshes or a cancellation that arrives after
            // completion, where SetResult would throw.
            tcsFinishedRefresh.TrySetResult(true);
        }
    }
}
