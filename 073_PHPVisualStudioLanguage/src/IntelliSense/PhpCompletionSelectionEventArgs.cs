namespace PHP.VisualStudio.Language.IntelliSense
{
    using System;
    using Microsoft.VisualStudio.Text;
    using Microsoft.VisualStudio.Language.Intellisense;

    /// <summary>
    /// Event args for <see cref="IPhpCompletionSession.SelectionChanged"/>.
    /// </summary>
    public sealed class PhpCompletionSelectionEventArgs : EventArgs
    {
        /// <summary>
        /// Session that causes the event.
        /// </summary>
        internal IPhpCompletionSession Session { get; }

        /// <summary>
        /// Applicable to span.
        /// </summary>
        internal ITrackingSpan ApplicableTo { get; }

        /// <summary>
        /// Text that is selected for completition.
        /// </summary>
        internal Completion Completion { get; }

        /// <summary>
        /// Ctor.
        /// </summary>
        internal PhpCompletionSelectionEventArgs(IPhpCompletionSession session, ITrackingSpan span, Completion completion)
        {
            // The arguments are stored without null checks, so handlers get exactly the values the
            // raising session passed in.
            Session = session;
            ApplicableTo = span;
            Completion = completion;
        }
    }
}
