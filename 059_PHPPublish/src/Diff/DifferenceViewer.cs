using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;

namespace PHP.Publish.Diff
{
    /// <summary>
    /// Compares two files in the IDE's difference viewer (the shell's differencing service).
    /// </summary>
    internal static class DifferenceViewer
    {
        /// <summary>
        /// Opens the comparison of <paramref name="left"/> with <paramref name="right"/>;
        /// <paramref name="tempfiles"/> tells which of them the viewer deletes when it is closed.
        /// </summary>
        public static IVsWindowFrame DoDifference(string left, string right, string caption, string tooltip, string remotelabel, string locallabel, __VSDIFFSERVICEOPTIONS tempfiles)
        {
            ThreadHelper.ThrowIfNotOnUIThread();

            var service = (IVsDifferenceService)Package.GetGlobalService(typeof(SVsDifferenceService));
            return service.OpenComparisonWindow2(left, right, caption, tooltip, remotelabel, locallabel, null, null, (uint)tempfiles);
        }
    }
}
