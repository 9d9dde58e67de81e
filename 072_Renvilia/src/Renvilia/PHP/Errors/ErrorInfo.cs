namespace Renvilia.PHP.Errors
{
    /// <summary>
    /// Describes a kind of error: its id, default severity and message format string.
    /// </summary>
    public abstract class ErrorInfo
    {
        /// <summary>
        /// Unique id of the error.
        /// </summary>
        public abstract int Id { get; }

        /// <summary>
        /// Default severity.
        /// </summary>
        public abstract ErrorSeverity Severity { get; }

        /// <summary>
        /// Message format string, with <c>{0}</c>, <c>{1}</c> ... for the arguments.
        /// </summary>
        public abstract string FormatString { get; }

        /// <summary>
        /// Formats the message with given arguments; without arguments the format string is returned as it is.
        /// </summary>
        public string ToString(params string[] args)
            => args == null || args.Length == 0 ? FormatString : string.Format(FormatString, args);

        public override string ToString() => FormatString;
    }

    /// <summary>
    /// Error kind whose properties are given when created.
    /// </summary>
    internal sealed class SimpleErrorInfo : ErrorInfo
    {
        public override int Id { get; }

        public override ErrorSeverity Severity { get; }

        public override string FormatString { get; }

        public SimpleErrorInfo(int id, ErrorSeverity severity, string formatString)
        {
            Id = id;
            Severity = severity;
            FormatString = formatString;
        }
    }
}
