using System;
using Renvilia.VisualStudio.Shell;

namespace PHP.VisualStudio
{
    /// <summary>
    /// Argument checks and error reporting of the language service.
    /// </summary>
    internal static class ExceptionUtils
    {
        /// <summary>
        /// Source name that groups the language service's entries in the feedback tool window.
        /// </summary>
        const string SourceName = "PHP Language";

        /// <summary>
        /// Throws <see cref="ArgumentNullException"/> when <paramref name="value"/> is <c>null</c>.
        /// </summary>
        public static void ThrowIfNull<T>(T value, string paramName = null)
        {
            if (value is null)
            {
                throw new ArgumentNullException(paramName ?? "value");
            }
        }

        /// <summary>
        /// Reports an exception caught by the language service instead of letting it reach the IDE.
        /// </summary>
        public static void HandleException(this Exception ex)
        {
            GuardedOperations.Singleton.HandleException(SourceName, ex);
        }

        /// <summary>
        /// Logs a message to the feedback tool window.
        /// </summary>
        public static void LogEntry(bool iserror, string message)
        {
            Services.IFeedbackService?.LogEntry(iserror, SourceName, message);
        }
    }
}
