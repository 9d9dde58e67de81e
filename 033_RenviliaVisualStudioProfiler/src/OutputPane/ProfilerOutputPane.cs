/*
 * Exposes the profiler's output pane: a fixed identifier and a localized title go to the shared
 * output pane provider, which returns the existing pane or creates one.
 */
using System;
using Renvilia.VisualStudio.Shell.OutputWindow;
using static Renvilia.VisualStudio.Shell.Services;

namespace Renvilia.VisualStudio.Profiler.OutputPane
{
    internal class ProfilerOutputPane
    {
        public static Guid OutputPaneGuid => new Guid("A21E15F5-AA10-F875-A971-63A84D848C33");

        private static string OutputPaneName => Renvilia.VisualStudio.Resources.Profiler.ProfilerPaneTitle;

        public static IOutputPane GetOrCreatePane() => OutputPaneProvider.GetOrCreatePane(OutputPaneGuid, OutputPaneName, null);
    }
}
