/*
 * Sends publish progress lines to an output window pane, prefixed with "Publish: " unless the
 * caller asks for no prefix.
 */
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;

namespace PHP.Publish
{
    /// <summary>
    /// Writes publish progress to an output window pane; with no pane, messages are dropped.
    /// </summary>
    class PublishLogger
    {
        private const string Prefix = "Publish: ";

        private readonly IVsOutputWindowPane _pane;

        public PublishLogger(IVsOutputWindowPane pane)
        {
            _pane = pane;
        }

        public void LogMessage(string message) => LogMessageWithNoPrefix(Prefix + message);

        public void LogMessageWithNoPrefix(string message)
        {
            if (_pane != null)
            {
                // Blocks the caller until the line, ended with a newline, has been written after
                // switching to the main thread.
                ThreadHelper.JoinableTaskFactory.Run(async () =>
                {
                    await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
                    _pane.OutputStringThreadSafe(message + "\n");
                });
            }
        }
    }
}
