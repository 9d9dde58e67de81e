using System;
using System.Threading;
using System.Windows;

namespace PHP.Publish
{
    /// <summary>
    /// Status or warning line reported by a model of the remote explorer; an empty message hides
    /// the line.
    /// </summary>
    internal class ModelStatusEventArgs : EventArgs
    {
        public string Message { get; }

        public bool IsWarning { get; }

        /// <summary>
        /// Progress 0-100, or null for an indeterminate progress.
        /// </summary>
        public int? ProgressPercentage { get; }

        /// <summary>
        /// Cancels the operation in progress, if it can be cancelled.
        /// </summary>
        public CancellationTokenSource Cancellation { get; }

        /// <summary>
        /// Whether an operation is still running (a progress bar is shown).
        /// </summary>
        public bool IsProgress { get; }

        public Visibility Visibility => string.IsNullOrEmpty(Message) ? Visibility.Collapsed : Visibility.Visible;

        private ModelStatusEventArgs(string message, bool isWarning, bool isProgress, int? progressPercentage, CancellationTokenSource cancellation)
        {
            this.Message = message;
            this.IsWarning = isWarning;
            this.IsProgress = isProgress;
            this.ProgressPercentage = progressPercentage;
            this.Cancellation = cancellation;
        }

        public static ModelStatusEventArgs Status(string message = null, int? progressPercentage = null, CancellationTokenSource cancellation = null)
            => new ModelStatusEventArgs(message, false, !string.IsNullOrEmpty(message), progressPercentage, cancellation);

        public static ModelStatusEventArgs Warning(string message = null)
            => new ModelStatusEventArgs(message, true, false, null, null);

        /// <summary>
        /// Error status of a failed operation: the message with no progress.
        /// </summary>
        public static ModelStatusEventArgs FromException(Exception ex)
            => new ModelStatusEventArgs(ex.Message, false, false, null, null);
    }
}
