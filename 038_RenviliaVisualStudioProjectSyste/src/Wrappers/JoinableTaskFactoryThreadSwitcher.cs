/*
 * Exports an IVsThreadingWrapper that routes async work and main-thread switches through one
 * JoinableTaskFactory, by default the shell's. SwitchToMainThreadAsync wraps the factory's
 * main-thread awaiter in MainThreadAwaiterWrapper, which is its own awaiter, so callers await an
 * IThreadAwaitable rather than the threading library's types.
 */
using System.ComponentModel.Composition;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Threading;

namespace Renvilia.VisualStudio.ProjectSystem.Wrappers
{
    [Export(typeof(IVsThreadingWrapper))]
    internal class JoinableTaskFactoryThreadSwitcher : IVsThreadingWrapper, IThreadSwitcher
    {
        private readonly JoinableTaskFactory _jtf;

        /// <summary>
        /// Checks the shell's JoinableTaskContext, not the factory held in _jtf.
        /// </summary>
        public bool IsOnUIThread => ThreadHelper.JoinableTaskContext.IsOnMainThread;
        public JoinableTaskFactory JoinableTaskFactory => _jtf;

        /// <summary>
        /// MEF creates the export through this parameterless constructor; the other constructor
        /// lets a caller supply a different factory.
        /// </summary>
        public JoinableTaskFactoryThreadSwitcher() : this(ThreadHelper.JoinableTaskFactory)
        {
        }

        public JoinableTaskFactoryThreadSwitcher(JoinableTaskFactory joinableTaskFactory)
        {
            _jtf = joinableTaskFactory;
        }

        public JoinableTask RunAsync(System.Func<System.Threading.Tasks.Task> asyncFunction)
        {
            return _jtf.RunAsync(asyncFunction);
        }

        public IThreadAwaitable SwitchToMainThreadAsync()
        {
            var awaitable = _jtf.SwitchToMainThreadAsync();

            return new MainThreadAwaiterWrapper(awaitable.GetAwaiter());
        }

        public void ThrowIfNotOnUIThread()
        {
            // Throws when called off the main thread, reporting this method's name.
            ThreadHelper.ThrowIfNotOnUIThread(nameof(ThrowIfNotOnUIThread));
        }
    }

    internal partial class MainThreadAwaiterWrapper : IThreadAwaitable, IThreadAwaiter, System.Runtime.CompilerServices.INotifyCompletion
    {
        /// <summary>
        /// The factory awaiter that this wrapper stands in front of.
        /// </summary>
        private readonly JoinableTaskFactory.MainThreadAwaiter _mainThreadAwaiter;

        public MainThreadAwaiterWrapper(JoinableTaskFactory.MainThreadAwaiter mainThreadAwaiter)
        {
            _mainThreadAwaiter = mainThreadAwaiter;
        }

        /// <summary>
        /// Returning this lets the wrapper be awaited directly, acting as both awaitable and
        /// awaiter.
        /// </summary>
        public IThreadAwaiter GetAwaiter()
        {
            return this;
        }
    }
}
