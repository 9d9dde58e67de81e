using System;

namespace PHP.VisualStudio.Debugger
{
    #region EventArgs classes

    /// <summary>
    /// Arguments for exception events.
    /// </summary>
    class ExceptionRaisedEventArgs : EventArgs
    {
        /// <summary>
        /// Both values are stored as passed and may be null.
        /// </summary>
        private readonly PhpException _exception;
        private readonly PhpThread _thread;

        /// <summary>
        /// Initialize arguments for exception event.
        /// </summary>
        public ExceptionRaisedEventArgs(PhpThread thread, PhpException exception)
        {
            _thread = thread;
            _exception = exception;
        }

        /// <summary>
        /// Gets an exception info.
        /// </summary>
        public PhpException Exception { get { return _exception; } }

        /// <summary>
        /// Gets a thread in which the exception was raised.
        /// </summary>
        public PhpThread Thread { get { return _thread; } }
    }

    #endregion
}
