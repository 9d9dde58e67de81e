using Microsoft.VisualStudio;
using System;

namespace Renvilia.VisualStudio.Shell.OutputWindow
{
    /// <summary>
    /// Contains quick access to standard output panes.
    /// </summary>
    public static class StandardOutputPane
    {
        /// <summary>
        /// GUID of "Publish" output pane
        /// </summary>
        public static string PublishLogPaneGuid => "AAA117FE-DE48-5268-A34D-BEA95E9B78CC";

        /// <summary>
        /// GUID of "Pecl package 'xxxx' composer" output pane
        /// </summary>
        public static string ComposerPaneGuid => "1063AD95-FCFE-45D5-B0DF-48EDA7CC0075";

        /// <summary>
        /// "Publish" output pane.
        /// </summary>
        /// <param name="provider">Optional provider of IOutputPane.</param>
        public static IOutputPane Publish(IOutputPaneProvider provider = null)
        {
            // A null provider falls back to Services.OutputPaneProvider, as in every method here.
            // The string GUID is parsed on each call, but because OutputPaneProvider caches by
            // Guid, repeated calls get the same pane.
            return (provider ?? Services.OutputPaneProvider).GetOrCreatePane(new Guid(PublishLogPaneGuid), "Publish");
        }

        /// <summary>
        /// Pane where general information/errors are written.
        /// </summary>
        public static IOutputPane General(IOutputPaneProvider provider = null)
        {
            // General, Debug and Build use the built-in VSConstants GUIDs. OutputPaneProvider
            // therefore finds the existing IDE pane through GetPane and uses the name only if it
            // must create one.
            return (provider ?? Services.OutputPaneProvider).GetOrCreatePane(VSConstants.OutputWindowPaneGuid.GeneralPane_guid, "General");
        }

        /// <summary>
        /// Pane where output window prints debug information.
        /// </summary>
        public static IOutputPane Debug(IOutputPaneProvider provider = null)
        {
            return (provider ?? Services.OutputPaneProvider).GetOrCreatePane(VSConstants.OutputWindowPaneGuid.DebugPane_guid, "Debug");
        }

        /// <summary>
        /// Pane where build information are printed.
        /// </summary>
        public static IOutputPane Build(IOutputPaneProvider provider = null)
        {
            return (provider ?? Services.OutputPaneProvider).GetOrCreatePane(VSConstants.OutputWindowPaneGuid.BuildOutputPane_guid, "Build");
        }
    }
}
