namespace Renvilia.PHP.ControlFlow.Analysis.Errors
{
    /// <summary>
    /// Enumeration of severity for report content problems.
    /// </summary>
    public enum ErrorSeverity
    {
        /// <summary>
        /// Hint sits below Message at -1, so comparisons by numeric value treat it as the least
        /// severe.
        /// </summary>
        Hint = -1,

        /// <summary>
        /// A suggestion to the user: reported as a <see cref="Hint"/>.
        /// </summary>
        Suggestion = Hint,
        /// <summary>
        /// Message. It does not mean problem. It can be displayed to the user.
        /// </summary>
        Message = 0,

        /// <summary>
        /// Informational message, the same as <see cref="Message"/>.
        /// </summary>
        Information = Message,

        /// <summary>
        /// Short name of <see cref="Information"/>.
        /// </summary>
        Info = Message,

        /// <summary>
        /// Warning is less server problem of the code.
        /// Programmatic error should be reported as warning.
        /// </summary>
        Warning = 1,

        /// <summary>
        /// Error message. A problem was found which is a issue to the resulting program.
        /// </summary>
        Error = 2,

        /// <summary>
        /// Fatal error. Issue during source analysis.
        /// No further code is checked after fatal error.
        /// </summary>
        FatalError = 3,

        /// <summary>
        /// Suppressed takes the implicit value 4, above FatalError, so any threshold comparison by
        /// value ranks it highest.
        /// </summary>
        Suppressed,

        // Names the language server (052) uses for the severities above.
        Notice = Hint,
        RuntimeError = Error,
        Fatal = FatalError,
        /// <summary>The convention turns the error off.</summary>
        Off = Suppressed,
        None = Suppressed,
        Passed = Suppressed,
    }
}
