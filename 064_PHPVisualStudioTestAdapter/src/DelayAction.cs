using System;
using System.Threading;

namespace PHP.VisualStudio.TestAdapter
{
    /// <summary>
    /// Calls a handler once, a while after the last of a burst of requests.
    /// </summary>
    sealed class DelayAction : IDisposable
    {
        readonly EventHandler _handler;
        readonly Timer _timer;

        public DelayAction(EventHandler handler)
        {
            _handler = handler ?? throw new ArgumentNullException(nameof(handler));
            _timer = new Timer(_ => _handler(this, EventArgs.Empty), null, Timeout.Infinite, Timeout.Infinite);
        }

        /// <summary>
        /// Calls the handler on a thread-pool thread after <paramref name="delayMs"/> milliseconds,
        /// unless another call comes first and starts the wait again.
        /// </summary>
        public void InvokeAfter(int delayMs)
        {
            _timer.Change(delayMs, Timeout.Infinite);
        }

        public void Dispose()
        {
            _timer.Dispose();
        }
    }
}
