using static Renvilia.VisualStudio.Shell.Services;

namespace Renvilia.LicensePackage.Utils
{
    static class ExceptionUtils
    {
        /// <summary>
        /// Source name that groups this package's entries in the feedback tool window.
        /// </summary>
        const string LICENSE_PACKAGE_SOURCE_NAME = "License Package";

        /// <summary>
        /// Logs a message to feedback tool window.
        /// </summary>
        internal static void LogEntry(bool iserror, string message)
        {
            // The error flag is passed through unchanged, so callers decide whether an entry
            // counts as an error.
            IFeedbackService.LogEntry(iserror, LICENSE_PACKAGE_SOURCE_NAME, message);
        }
    }
}
