using System;
using System.Threading;

namespace Renvilia.VisualStudio.Shell
{
    /// <summary>
    /// Raises <see cref="Elapsed"/> once, a while after the last of a burst of requests.
    /// </summary>
    public sealed class DelayAction : IDisposable
    {
        readonly Timer _timer;

        /// <summary>Raised on a thread-pool thread when the wait is over, or at once by <see cref="InvokeNow"/>.</summary>
        public event EventHandler Elapsed;

        /// <summary>Whether <see cref="Dispose"/> was called.</summary>
        public bool IsDisposed { get; private set; }

        public DelayAction()
        {
            _timer = new Timer(_ => Raise(), null, Timeout.Infinite, Timeout.Infinite);
        }

        public DelayAction(EventHandler elapsed)
            : this()
        {
            Elapsed += elapsed ?? throw new ArgumentNullException(nameof(elapsed));
        }

        /// <summary>
        /// Raises <see cref="Elapsed"/> after <paramref name="delayMs"/> milliseconds,
        /// unless another call comes first and starts the wait again.
        /// </summary>
        public void InvokeAfter(int delayMs)
        {
            if (!IsDisposed)
            {
                _timer.Change(Math.Max(delayMs, 0), Timeout.Infinite);
            }
        }

        /// <summary>Cancels a pending wait and raises <see cref="Elapsed"/> on the calling thread.</summary>
        public void InvokeNow()
        {
            if (!IsDisposed)
            {
                _timer.Change(Timeout.Infinite, Timeout.Infinite);
                Raise();
            }
        }

        void Raise()
        {
            if (!IsDisposed)
            {
                Elapsed?.Invoke(this, EventArgs.Empty);
            }
        }

        public void Dispose()
        {
            if (!IsDisposed)
            {
                IsDisposed = true;
                _timer.Dispose();
            }
        }
    }
}
