namespace Renvilia.PHP.ControlFlow.Analysis.Errors
{
    /// <summary>
    /// Group of an <see cref="ErrorInfo"/>; the group determines how the message is presented.
    /// </summary>
    public enum ErrorGroup
    {
        /// <summary>
        /// A problem in the code, reported as is.
        /// </summary>
        None = 0,

        /// <summary>
        /// A problem with the code's compatibility with the targeted PHP version or platform.
        /// </summary>
        Compatibility,

        /// <summary>
        /// Marks a region of code to be shown differently (e.g. faded out), not a problem.
        /// </summary>
        Outlining,

        /// <summary>
        /// A suggestion how to improve the code.
        /// </summary>
        Suggestion,

        /// <summary>
        /// A problem in a PHPDoc comment.
        /// </summary>
        PhpDoc,

        /// <summary>
        /// A syntax error reported by the parser.
        /// </summary>
        Parser,

        /// <summary>
        /// Not an error (hints that only carry a code action).
        /// </summary>
        NoError = None,
    }
}
