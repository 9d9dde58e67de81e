namespace Renvilia.PHP.Errors
{
    /// <summary>
    /// Severity of a parser or compiler message.
    /// </summary>
    public enum ErrorSeverity
    {
        Information = 0,
        Warning = 1,
        Error = 2,
        FatalError = 3,
        /// <summary>
        /// A warning that is reported as an error.
        /// </summary>
        WarningAsError = 4,
    }
}
