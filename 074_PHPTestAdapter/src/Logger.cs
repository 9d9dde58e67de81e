/*
 * Formats the message with string.Format and passes it to LogEntry as a non-error entry.
 */
namespace PHP.TestAdapter {
    using Microsoft.VisualStudio.TestPlatform.ObjectModel;

    public static class Logger {
        public static void Log(string fmt, params object[] args) {
            LogEntry(false, string.Format(fmt, args));
        }

        internal static void LogEntry(bool iserror, string message) {
        }
    }
}
