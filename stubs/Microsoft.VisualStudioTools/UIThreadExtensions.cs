// Stand-in: only the members that the project calls.
using System;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Threading;

namespace Microsoft.VisualStudioTools
{
    public static class UIThreadExtensions
    {
        static UIThreadBase s_uiThread;

        /// <summary>
        /// Gets the UI thread of the IDE that <paramref name="serviceProvider"/> belongs to: the service
        /// <see cref="UIThreadBase"/> where it offers one, otherwise the shell's main thread.
        /// </summary>
        public static UIThreadBase GetUIThread(this IServiceProvider serviceProvider)
        {
            // A null provider, or one that does not offer the service, gets one shared object made
            // on first need, which switches to the shell's main thread through the shell's
            // joinable task factory.
            return serviceProvider?.GetService(typeof(UIThreadBase)) as UIThreadBase
                ?? s_uiThread
                ?? (s_uiThread = new JoinableTaskUIThread(ThreadHelper.JoinableTaskFactory));
        }

        sealed class JoinableTaskUIThread : UIThreadBase
        {
            readonly JoinableTaskFactory _factory;

            public JoinableTaskUIThread(JoinableTaskFactory factory)
            {
                _factory = factory;
            }

            public override void Invoke(Action action) => Invoke(() => { action(); return true; });

            public override T Invoke<T>(Func<T> func)
            {
                if (ThreadHelper.CheckAccess())
                {
                    return func();
                }

                return _factory.Run(async () =>
                {
                    await _factory.SwitchToMainThreadAsync();
                    return func();
                });
            }

            public override T InvokeTaskSync<T>(Func<Task<T>> func)
            {
                return _factory.Run(async () =>
                {
                    await _factory.SwitchToMainThreadAsync();
                    return await func();
                });
            }

            public override Task InvokeAsync(Action action) => InvokeAsync(() => { action(); return true; });

            public override Task<T> InvokeAsync<T>(Func<T> func)
            {
                return _factory.RunAsync(async () =>
                {
                    await _factory.SwitchToMainThreadAsync();
                    return func();
                }).Task;
            }
        }
    }
}
